namespace PnP.BLL.Tests
{
    using System;
    using System.IO;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Meldevia365.BLL.Factories;
    using Microsoft.SharePoint.Client;
    using SharePoint.StandIn;
    using Xunit;

    public class SiteCreationTests
    {
        private const string Tenant = "https://contoso.sharepoint.com";
        private readonly IPnPProvisioningManager manager = new PnPProvisioningManager(new SharepointContextFactory());
        private readonly string alias = "team" + Guid.NewGuid().ToString("N");

        [Fact]
        public async Task CreateModernTeamSiteMakesTheSiteOnce()
        {
            var url = await manager.CreateModernTeamSite(new ClientContext(Tenant), alias, "Team 1", "A team", "General");

            Assert.Equal(Tenant + "/sites/" + alias, url);
            Assert.True(Directory.Exists(SharePointServer.SiteFolder(url)));
            // The second creation with the same alias finds the site folder already present, and
            // CreateSite throws InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => manager.CreateModernTeamSite(new ClientContext(Tenant), alias, "Team 1", "A team", "General"));
        }

        [Fact]
        public async Task SpecialCallCreatesTheSiteThroughCreateGroupEx()
        {
            var url = await manager.CreateModernTeamSiteMeldeviaSpecial("token", new ClientContext(Tenant), new HttpClient(new SharePointServer()), alias, "Team 2", "Another team", "General");

            Assert.Equal(Tenant + "/sites/" + alias, url);
            Assert.Contains("Another team", File.ReadAllText(Path.Combine(SharePointServer.SiteFolder(url), "site.json")));
        }

        [Fact]
        public async Task SpecialCallRejectsSpacesAndTakenAliases()
        {
            var http = new HttpClient(new SharePointServer());
            await manager.CreateModernTeamSite(new ClientContext(Tenant), alias, "Team 3", null, null);

            await Assert.ThrowsAsync<ArgumentException>(() => manager.CreateModernTeamSiteMeldeviaSpecial("token", new ClientContext(Tenant), http, "team three", "Team 3", null, null));
            // ThrowsAsync<Exception> matches only the exact type Exception, so the server's 400
            // reply for the taken alias must surface as a plain Exception carrying its message.
            var taken = await Assert.ThrowsAsync<Exception>(() => manager.CreateModernTeamSiteMeldeviaSpecial("token", new ClientContext(Tenant), http, alias, "Team 3", null, null));
            Assert.Contains("already taken", taken.Message);
        }
    }
}
