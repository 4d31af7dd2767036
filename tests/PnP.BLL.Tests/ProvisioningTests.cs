namespace PnP.BLL.Tests
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Web.Http;
    using Microsoft.SharePoint.Client;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using SharePoint.StandIn;
    using Xunit;

    public class ProvisioningTests
    {
        private const string Api = "http://localhost/api/meldevia/pnp/provisioning";

        private static string NewSite()
        {
            // A new GUID per call gives a site folder that no earlier run has used, so files left
            // in the temp folder can't change the pages read back.
            return "https://contoso.sharepoint.com/sites/t" + Guid.NewGuid().ToString("N");
        }

        private static Tuple<HttpStatusCode, JToken> Post(string url, object body = null)
        {
            // With IncludeErrorDetailPolicy.Always, the exception message goes into the 500 body,
            // where UnknownSiteDesignAnswers500 reads it as ExceptionMessage.
            var config = new HttpConfiguration { IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always };
            WebApiApplication.Register(config);
            using (var client = new HttpClient(new HttpServer(config)))
            {
                // A null body serializes to the JSON literal null, so the calls that carry their
                // values in the query string post null as the body.
                var response = client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result;
                // .Result blocks on the async calls, and the reply must be JSON, or JToken.Parse
                // throws.
                return Tuple.Create(response.StatusCode, JToken.Parse(response.Content.ReadAsStringAsync().Result));
            }
        }

        private static JObject Page(string siteUrl, string name)
        {
            // Page files are named from the lower-cased page name, so callers pass names such as
            // "home.aspx" and "a.aspx" in lower case.
            return JObject.Parse(File.ReadAllText(Path.Combine(SharePointServer.SiteFolder(siteUrl), "SitePages", name + ".json")));
        }

        /// <summary>
        /// This is how the first sample design's text control lands in the page file, since a
        /// ClientSideText serializes to an object with only Text.
        /// </summary>
        private const string Design1Text = "{\"Text\":\"<b>Meldevia Provisioning</b> Testing - OOTBSiteDesign1 ... \"}";

        [Fact]
        public void SiteDesign1AddsTextAndTheListedPeopleDirectory()
        {
            var plain = NewSite();
            var listed = NewSite();
            Directory.CreateDirectory(SharePointServer.SiteFolder(listed));
            // Only the listed site gets a components.json. It holds two entries named People
            // Directory, with ComponentType 2 and 1, and the expected page holds a single People
            // Directory web part, so only one entry leads to a control.
            File.WriteAllText(Path.Combine(SharePointServer.SiteFolder(listed), "components.json"), "[{\"ComponentType\": 2, \"Name\": \"People Directory\"}, {\"ComponentType\": 1, \"Name\": \"People Directory\"}]");

            // The same design is reached two ways: a JSON body with SiteUrl and
            // ProvisionActionName on the base route, and the ootbsite route with both values in
            // the query string.
            Assert.Equal("OK - OOTBSiteSample1", (string)Post(Api, new { SiteUrl = plain, ProvisionActionName = "OOTBSiteSample1" }).Item2);
            Assert.Equal("OK - OOTBSiteSample1", (string)Post(Api + "/ootbsite?provisionActionName=OOTBSiteSample1&url=" + Uri.EscapeDataString(listed)).Item2);

            Assert.Equal("[" + Design1Text + "]", Page(plain, "home.aspx")["Controls"].ToString(Formatting.None));
            // A ClientSideWebPart has only WebPart and Order, so those are the only keys the web
            // part control gets.
            Assert.Equal("[" + Design1Text + ",{\"WebPart\":\"People Directory\",\"Order\":1}]", Page(listed, "home.aspx")["Controls"].ToString(Formatting.None));
            Assert.True((bool)Page(listed, "home.aspx")["Published"]);
        }

        [Fact]
        public void OOTBSitesAppendsToTheExistingHomePage()
        {
            var site = NewSite();
            using (var ctx = new ClientContext(site))
            {
                OOTBSites.ProvisionOOTBSite(ctx, "OOTBSiteSample1");
                // A second run on the same site appends rather than replaces, because
                // ClientSidePage.Load reads the existing home page and AddControl adds to its
                // Controls array, leaving two text controls.
                Assert.Equal("OK - OOTBSiteSample1", OOTBSites.ProvisionOOTBSite(ctx, "OOTBSiteSample1"));
            }

            Assert.Equal("[" + Design1Text + "," + Design1Text + "]", Page(site, "home.aspx")["Controls"].ToString(Formatting.None));
        }

        [Fact]
        public void UnknownSiteDesignAnswers500()
        {
            // An unknown design name ends in an unhandled exception, so Web API answers 500 with
            // the message exposed by the error detail policy set in Post.
            var reply = Post(Api, new { SiteUrl = NewSite(), ProvisionActionName = "Nope" });
            Assert.Equal(HttpStatusCode.InternalServerError, reply.Item1);
            Assert.Equal("Site design: 'Nope' not found", (string)reply.Item2["ExceptionMessage"]);
        }

        [Fact]
        public void TemplateProvisionsItsPagesAndLogsEachStep()
        {
            var site = NewSite();
            var template = @"
<pnp:Provisioning xmlns:pnp=""http://schemas.dev.office.com/PnP/2018/01/ProvisioningSchema""><pnp:Templates><pnp:ProvisioningTemplate ID=""T1"">
  <pnp:Lists />
  <pnp:ClientSidePages><pnp:ClientSidePage PageName=""A.aspx"" Overwrite=""true""><pnp:Sections><pnp:Section><pnp:Controls>
    <pnp:CanvasControl WebPartType=""Text"" Order=""1""><pnp:CanvasControlProperties><pnp:CanvasControlProperty Key=""Text"" Value=""Hi"" /></pnp:CanvasControlProperties></pnp:CanvasControl>
    <pnp:CanvasControl WebPartType=""Image"" Order=""2"" JsonControlData=""{}"" />
  </pnp:Controls></pnp:Section></pnp:Sections></pnp:ClientSidePage></pnp:ClientSidePages>
</pnp:ProvisioningTemplate></pnp:Templates></pnp:Provisioning>";

            var reply = Post(Api, new { SiteUrl = site, ProvisionActionName = "PnPTemplate", PnPTemplate = template });

            // Each message becomes CRLF, "Message: ", its type, " - " and its text, in the order
            // ApplyProvisioningTemplate reports them. There is no welcome-page line because the
            // template has no WebSettings.
            Assert.Equal("\r\nMessage: Progress - Applying template T1\r\nMessage: Warning - The stand-in does not keep Lists: skipped\r\nMessage: Progress - ClientSidePage A.aspx", (string)reply.Item2);
            // Text controls keep only Text, while other types keep WebPart, Order and
            // JsonControlData. A.aspx is read back from a.aspx because file names are lower-cased.
            Assert.Equal("[{\"Text\":\"Hi\"},{\"WebPart\":\"Image\",\"Order\":2,\"JsonControlData\":\"{}\"}]", Page(site, "a.aspx")["Controls"].ToString(Formatting.None));
        }

        [Fact]
        public void MalformedTemplateIsLogged()
        {
            // The truncated XML fails to parse, yet the call still answers 200 with the exception
            // text inside the returned log, unlike the 500 for an unknown design.
            var reply = Post(Api + "/pnptemplate?url=" + Uri.EscapeDataString(NewSite()) + "&pnpTemplate=" + Uri.EscapeDataString("<pnp:Provisioning"));
            Assert.Equal(HttpStatusCode.OK, reply.Item1);
            Assert.Contains("System.Xml.XmlException", (string)reply.Item2);
        }

        [Fact]
        public void SiteDesign2AppliesTheSampleTemplate()
        {
            var site = NewSite();
            var reply = (string)Post(Api, new { SiteUrl = site, ProvisionActionName = "OOTBSiteSample2" }).Item2;

            // Only the start of the log is checked: the design name followed by the message for
            // the template it applies.
            Assert.StartsWith("OK - OOTBSiteDesign2: \r\nMessage: Progress - Applying template TEMPLATE-0D29EAF7385041C2BE5D330E6983D6E2", reply);
            var page = Page(site, "home.aspx");
            Assert.True((bool)page["Published"]);
            Assert.Equal("Meldevia Provisioning Testing Site design OOTBSiteDesign2 ...", (string)page["Controls"][0]["Text"]);
            Assert.Equal("Custom", (string)page["Controls"][1]["WebPart"]);
        }
    }
}
