// Stand-in for the SharePoint Online server: each site is a folder under
// <temp folder>/sharepoint/<host>/<path of the site URL>, lower-cased. Handed to HttpClient in
// place of the network, it answers POST <tenant URL>/_api/GroupSiteManager/CreateGroupEx.
namespace SharePoint.StandIn
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class SharePointServer : HttpMessageHandler
    {
        private const string CreateGroupEx = "/_api/GroupSiteManager/CreateGroupEx";

        public static string SiteFolder(string siteUrl)
        {
            var uri = new Uri(siteUrl);
            return Path.Combine(Path.GetTempPath(), "sharepoint", (uri.Host + uri.AbsolutePath).TrimEnd('/').ToLowerInvariant());
        }

        public static string CreateSite(string tenantUrl, string alias, string displayName, string description, string classification, uint language)
        {
            var siteUrl = new Uri(tenantUrl).GetLeftPart(UriPartial.Authority) + "/sites/" + alias;
            var folder = SiteFolder(siteUrl);
            if (Directory.Exists(folder))
            {
                throw new InvalidOperationException("The alias '" + alias + "' is already taken by the site " + siteUrl);
            }

            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "site.json"), JsonConvert.SerializeObject(new { DisplayName = displayName, Description = description, Classification = classification, Language = language }, Formatting.Indented));
            return siteUrl;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Method != HttpMethod.Post || !request.RequestUri.AbsolutePath.EndsWith(CreateGroupEx, StringComparison.OrdinalIgnoreCase))
            {
                return Reply(HttpStatusCode.NotFound, new { error = new { message = "No endpoint at " + request.RequestUri } });
            }

            // The request digest only has to be present; its value is never checked, unlike
            // SharePoint Online, which rejects a wrong or expired digest.
            if (!request.Headers.Contains("X-RequestDigest") && (request.Content == null || !request.Content.Headers.Contains("X-RequestDigest")))
            {
                return Reply(HttpStatusCode.Forbidden, new { error = new { message = "The request has no X-RequestDigest" } });
            }

            var body = JObject.Parse(await request.Content.ReadAsStringAsync());
            var language = body.SelectToken("optionalParams.CreationOptions.results")?.Select(o => (string)o).FirstOrDefault(o => o.StartsWith("SPSiteLanguage:"));
            try
            {
                var siteUrl = CreateSite(request.RequestUri.AbsoluteUri, (string)body["alias"], (string)body["displayName"], (string)body["optionalParams"]?["Description"], (string)body["optionalParams"]?["Classification"], language == null ? 0 : uint.Parse(language.Substring("SPSiteLanguage:".Length)));
                return Reply(HttpStatusCode.OK, new { d = new { CreateGroupEx = new { SiteStatus = 2, SiteUrl = siteUrl } } });
            }
            catch (InvalidOperationException e)
            {
                return Reply(HttpStatusCode.BadRequest, new { error = new { message = e.Message } });
            }
        }

        private static HttpResponseMessage Reply(HttpStatusCode status, object body)
        {
            return new HttpResponseMessage(status) { Content = new StringContent(JsonConvert.SerializeObject(body)) };
        }
    }
}
