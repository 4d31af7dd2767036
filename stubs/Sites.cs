// Stand-in for PnP Core's site creation (OfficeDevPnP.Core.Sites): the stand-in server
// (SharePointServer) makes the site, through the same code as its CreateGroupEx endpoint.
namespace OfficeDevPnP.Core.Sites
{
    using System.Threading.Tasks;
    using Microsoft.SharePoint.Client;
    using SharePoint.StandIn;

    public class TeamSiteCollectionCreationInformation
    {
        public string Alias { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string Classification { get; set; }

        public bool IsPublic { get; set; }

        public uint Lcid { get; set; }
    }

    public static class SiteCollection
    {
        /// <summary>
        /// IsPublic is not passed on, unlike PnP Core, which makes the group public or private from
        /// it.
        /// </summary>
        public static Task<ClientContext> CreateSiteAsync(this ClientContext clientContext, TeamSiteCollectionCreationInformation siteCollectionCreationInformation)
        {
            var siteUrl = SharePointServer.CreateSite(clientContext.Web.Url, siteCollectionCreationInformation.Alias, siteCollectionCreationInformation.DisplayName, siteCollectionCreationInformation.Description, siteCollectionCreationInformation.Classification, siteCollectionCreationInformation.Lcid);
            return Task.FromResult(clientContext.Clone(siteUrl));
        }
    }
}
