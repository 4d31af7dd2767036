/*
 * Provisions SharePoint sites through CSOM and the PnP core library. Template and design calls
 * open an app-only ClientContext from the injected factory and lift its request timeout. They
 * apply either caller-supplied XML or an embedded template by writing it to a temp file and
 * loading it through the file-system XML provider, and they collect provisioning messages into a
 * text log that is returned. Site creation either uses the library's CreateSiteAsync or posts to
 * the GroupSiteManager CreateGroupEx REST endpoint directly, then reads the new site's URL through
 * a context opened on it. OOTBSites repeats the built-in designs as static methods over a
 * caller-supplied context and keeps its log per thread.
 */
namespace PnP.BLL
{
    using Microsoft.SharePoint.Client;
    using System.Threading;
    using System.Threading.Tasks;
    using Meldevia365.BLL.Factories;

    using OfficeDevPnP.Core.Framework.Provisioning.Providers.Xml;
    using OfficeDevPnP.Core.Framework.Provisioning.Model;
    using System;
    using System.Collections.Generic;
    using OfficeDevPnP.Core.Framework.Provisioning.ObjectHandlers;
    using OfficeDevPnP.Core.Pages;
    using System.IO;

    using OfficeDevPnP.Core.Sites;

    using System.Linq;
    using System.Net.Http;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// The log buffer belongs to the instance and is cleared at the start of ApplyPnPTemplate and
    /// OOTBSiteDesign2 before messages are appended.
    /// </summary>
    public class PnPProvisioningManager : IPnPProvisioningManager
    {
        private readonly ISharepointContextFactory _sharepointContextFactory;
        /// <summary>
        /// Accumulated provisioning messages; Log prefixes each with CRLF, so a non-empty log
        /// always starts with a line break.
        /// </summary>
        private string logcontent = "";

        public PnPProvisioningManager(
            ISharepointContextFactory sharepointContextFactory)
        {
            this._sharepointContextFactory = sharepointContextFactory;
        }

        private void Log(string msg)
        {
            this.logcontent += "\r\n" + msg;
        }
        private void ClearLog()
        {
            this.logcontent = "";
        }
        private string GetLogContent()
        {
            return this.logcontent;
        }

        /// <summary>
        /// Returns the log instead of throwing: any exception from writing, parsing or applying the
        /// template is appended as text, including a null template failing on Trim. A caller must
        /// therefore read the text to tell success from failure. Failures while creating the
        /// context happen outside the try and do propagate.
        /// </summary>
        public string ApplyPnPTemplate(string url, string template)
        {
            ClearLog();

            using (var ctx = _sharepointContextFactory.GetAppOnlyClientContext(url))
            {
                // Timeout.Infinite (-1) removes the CSOM client timeout, so a long template run is
                // not cut off by it.
                ctx.RequestTimeout = Timeout.Infinite;

                ProvisioningTemplateApplyingInformation ptai = new ProvisioningTemplateApplyingInformation();
                // Each engine message becomes a line such as "Message: Progress - ..." in the
                // returned log.
                ptai.MessagesDelegate = (string message, ProvisioningMessageType messageType) => { Log(String.Format("Message: {0} - {1}", messageType, message)); };

                string tempFile = null;
                try
                {
                    // GetTempFileName creates an empty, uniquely named file in the temp directory.
                    // It is then overwritten with the trimmed XML, so no leading whitespace can
                    // precede the XML declaration.
                    tempFile = Path.GetTempFileName();
                    System.IO.File.WriteAllText(tempFile, template.Trim());

                    // The provider is rooted at the temp directory, and GetTemplate receives the
                    // full path of the file just written.
                    XMLTemplateProvider provider = new XMLFileSystemTemplateProvider(Path.GetTempPath(), string.Empty);
                    ProvisioningTemplate provisioningTemplate = provider.GetTemplate(tempFile);

                    ctx.Web.ApplyProvisioningTemplate(provisioningTemplate, ptai);
                }
                catch (Exception e)
                {
                    Log(e.ToString());
                }
                finally
                {
                    // tempFile stays null only if GetTempFileName itself failed; otherwise the
                    // file is deleted after both success and logged failure.
                    if (tempFile != null)
                        System.IO.File.Delete(tempFile);
                }
            }

            return GetLogContent();
        }

        /// <summary>
        /// Creates the site with the library's CreateSiteAsync on the tenant context, then loads
        /// only Web.Url from the returned context and returns it. lcid is parsed with
        /// Convert.ToUInt32, so "1033" becomes 1033, while a non-numeric value throws
        /// FormatException before any request is sent.
        /// </summary>
        public async Task<string> CreateModernTeamSite(ClientContext tenantContext, string alias, string displayName, string descr, string classification, bool isPublic = true, string lcid = "1033")
        {
            tenantContext.RequestTimeout = Timeout.Infinite;

            var siteCollectionCreationInformation = new TeamSiteCollectionCreationInformation
            {
                Alias = alias,              // used to define the URL. https://tenant.sharepoint.com/sites/{alias}
                DisplayName = displayName,          // The displayname used for the Site
                Description = descr,
                Classification = classification,
                IsPublic = isPublic,
                Lcid = Convert.ToUInt32(lcid),
            };

            var responseContext = await tenantContext.CreateSiteAsync(siteCollectionCreationInformation);

            // ExecuteQueryRetry sends the load, retrying when throttled, and must run before
            // Web.Url is read, because an unloaded CSOM property throws when accessed.
            responseContext.Load(responseContext.Web, w => w.Url);
            responseContext.ExecuteQueryRetry();
            return responseContext.Web.Url;
        }

        /// <summary>
        /// Builds the same creation information as CreateModernTeamSite, but sends it through
        /// CreateAsyncSpecial, which uses the caller's HttpClient and optional bearer token.
        /// </summary>
        public async Task<string> CreateModernTeamSiteMeldeviaSpecial(string accessToken, ClientContext tenantContext, HttpClient httpClient, string alias, string displayName, string descr, string classification, bool isPublic = true, string lcid = "1033")
        {
            tenantContext.RequestTimeout = Timeout.Infinite;

            var siteCollectionCreationInformation = new TeamSiteCollectionCreationInformation
            {
                Alias = alias,              // used to define the URL. https://tenant.sharepoint.com/sites/{alias}
                DisplayName = displayName,          // The displayname used for the Site
                Description = descr,
                Classification = classification,
                IsPublic = isPublic,
                Lcid = Convert.ToUInt32(lcid),
            };

            var responseContext = await CreateAsyncSpecial(accessToken, tenantContext, httpClient, siteCollectionCreationInformation);

            responseContext.Load(responseContext.Web, w => w.Url);
            responseContext.ExecuteQueryRetry();
            return responseContext.Web.Url;
        }

        /// <summary>
        /// Posts a CreateGroupEx request to the REST API of the web behind clientContext and
        /// returns a context cloned onto the new site. It throws ArgumentException for aliases with
        /// spaces. It throws a plain Exception carrying the raw response body when the HTTP call
        /// fails or the reported SiteStatus is not 2.
        /// </summary>
        private static async Task<ClientContext> CreateAsyncSpecial(string accessToken, ClientContext clientContext, HttpClient httpClient, TeamSiteCollectionCreationInformation siteCollectionCreationInformation)
        {
            ClientContext responseContext = null;

            // Checked before any network call, so "my team" fails at once while "myteam" proceeds.
            if (siteCollectionCreationInformation.Alias.Contains(" "))
            {
                throw new ArgumentException("Alias cannot contain spaces", "Alias");
            }

            clientContext.Web.EnsureProperty(w => w.Url);

            var siteCreationEndPoint = String.Format("{0}/_api/GroupSiteManager/CreateGroupEx", clientContext.Web.Url);
            var request = new HttpRequestMessage(HttpMethod.Post, siteCreationEndPoint);

            Dictionary<string, object> body = new Dictionary<string, object>
            {
                { "displayName", siteCollectionCreationInformation.DisplayName },
                { "alias", siteCollectionCreationInformation.Alias },
                { "isPublic", siteCollectionCreationInformation.IsPublic }
            };

            Dictionary<string, object> optionalParams = new Dictionary<string, object>();
            // Null Description and Classification are sent as empty strings rather than JSON null.
            optionalParams.Add("Description", siteCollectionCreationInformation.Description != null ? siteCollectionCreationInformation.Description : "");
            optionalParams.Add("Classification", siteCollectionCreationInformation.Classification != null ? siteCollectionCreationInformation.Classification : "");
            // The LCID travels as a creation option string, so Lcid 1033 becomes
            // {"results":["SPSiteLanguage:1033"]}.
            optionalParams.Add("CreationOptions", new { results = new[] { "SPSiteLanguage:" + siteCollectionCreationInformation.Lcid } });
            body.Add("optionalParams", optionalParams);

            // Newtonsoft writes the dictionaries as nested JSON objects with their keys unchanged,
            // e.g. {"displayName":...,"alias":...,"isPublic":true,"optionalParams":{...}}.
            var stringContent = new StringContent(JsonConvert.SerializeObject(body));
            request.Content = stringContent;
            // odata=verbose makes SharePoint wrap the result under "d", which the parsing below
            // depends on.
            request.Headers.Add("accept", "application/json;odata=verbose");
            System.Net.Http.Headers.MediaTypeHeaderValue contentType = null;
            // TryParse leaves contentType null on failure. This fixed string parses and replaces
            // the text/plain type that StringContent sets by default.
            System.Net.Http.Headers.MediaTypeHeaderValue.TryParse("application/json;odata=verbose;charset=utf-8", out contentType);
            stringContent.Headers.ContentType = contentType;

            // With a null or empty token no Authorization header is added, so any authentication
            // must come from the HttpClient's own configuration.
            if (!string.IsNullOrEmpty(accessToken))
            {
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            }

            // digest must be set AFTER the stringcontent
            stringContent.Headers.Add("X-RequestDigest", await clientContext.GetRequestDigest());

            // The request goes through the caller's HttpClient, not clientContext, so the
            // context's credentials are not attached to it.
            var response = await httpClient.SendAsync(request);

            if (response.IsSuccessStatusCode)
            {
                var responseString = await response.Content.ReadAsStringAsync();

                var responseJson = JObject.Parse(responseString);

                // Reads d.CreateGroupEx.SiteStatus. Only the value 2 leads to a context for
                // d.CreateGroupEx.SiteUrl, and any other status throws with the full response
                // text.
                if (Convert.ToInt32(responseJson["d"]["CreateGroupEx"]["SiteStatus"]) == 2)
                {
                    // Clone builds a context for the new site URL from the tenant context, and the
                    // caller uses it to load Web.Url.
                    responseContext = clientContext.Clone(responseJson["d"]["CreateGroupEx"]["SiteUrl"].ToString());
                }
                else
                {
                    throw new Exception(responseString);
                }
            }
            else
            {
                throw new Exception(await response.Content.ReadAsStringAsync());
            }

            return responseContext;
        }

        /// <summary>
        /// Opens an app-only context on url and dispatches on the exact, case-sensitive design
        /// name. The context is disposed after the chosen design returns or after an unknown name
        /// throws.
        /// </summary>
        public string ProvisionOOTBSite(string url, string ProvisionActionName)
        {
            using (var ctx = _sharepointContextFactory.GetAppOnlyClientContext(url))
            {
                ctx.RequestTimeout = Timeout.Infinite;

                if (ProvisionActionName == "OOTBSiteSample1")
                    return OOTBSiteDesign1(ctx);

                if (ProvisionActionName == "OOTBSiteSample2")
                    return OOTBSiteDesign2(ctx);

                throw new Exception("Site design: '" + ProvisionActionName + "' not found");
            }
        }
        /// <summary>
        /// Edits the existing home.aspx of the target web by appending a text control and, when the
        /// library lists a component of type 1 named People Directory, a web part for it, then
        /// saves and publishes. It returns a fixed string and writes nothing to the log.
        /// </summary>
        private string OOTBSiteDesign1(ClientContext ctx)
        {
            var pagename = "home.aspx";

            var page = ClientSidePage.Load(ctx, pagename);

            ClientSideText myText = new ClientSideText
            {
                Text = "<b>Meldevia Provisioning</b> Testing - OOTBSiteDesign1 ... "
            };

            page.AddControl(myText);

            IEnumerable<ClientSideComponent> components = page.AvailableClientSideComponents();
            var wpName = "People Directory";

            // FirstOrDefault yields null when no component matches, and the page then gets only
            // the text.
            var peopleDirectoryComponent = components.Where(wp => wp.ComponentType == 1 && wp.Name == wpName).FirstOrDefault();

            if (peopleDirectoryComponent != null)
            {
                ClientSideWebPart peopleDirectory = new ClientSideWebPart(peopleDirectoryComponent)
                {
                    Order = 1
                };

                page.AddControl(peopleDirectory);
            }

            // Publish acts on the saved page, so Save has to come first for the added controls to
            // be published.
            page.Save();
            page.Publish();

            return "OK - OOTBSiteSample1";
        }
        /// <summary>
        /// Writes the embedded template to a uniquely named file in the temp directory, loads it
        /// through the file-system provider by name, deletes the file and applies the template. It
        /// returns "OK - OOTBSiteDesign2: " followed by the engine messages.
        /// </summary>
        private string OOTBSiteDesign2(ClientContext ctx)
        {
            ClearLog();

            // Format "N" gives 32 hex digits without dashes; the GUID keeps concurrent runs from
            // sharing a file name.
            var templateName = "OOTBSiteDesign2Template" + Guid.NewGuid().ToString("N") + ".xml";

            var templateDir = Path.GetTempPath();

            ProvisioningTemplateApplyingInformation ptai = new ProvisioningTemplateApplyingInformation();
            ptai.MessagesDelegate = (string message, ProvisioningMessageType messageType) => { Log(String.Format("Message: {0} - {1}", messageType, message)); };

            var tempFile = templateDir + @"\" + templateName;

            System.IO.File.WriteAllText(tempFile, GetTemplateSample().Trim());

            XMLTemplateProvider provider = new XMLFileSystemTemplateProvider(templateDir, string.Empty);
            // Only the bare file name is passed because the provider is rooted at templateDir.
            ProvisioningTemplate provisioningTemplate = provider.GetTemplate(templateName);
            // The template is already parsed into memory here, so the file can be removed before
            // applying.
            System.IO.File.Delete(tempFile);

            ctx.Web.ApplyProvisioningTemplate(provisioningTemplate, ptai);

            return "OK - OOTBSiteDesign2: " + GetLogContent();
        }
        /// <summary>
        /// Embedded provisioning XML for OOTBSiteDesign2. It starts with a newline that the
        /// caller's Trim removes before writing.
        /// </summary>
        private string GetTemplateSample()
        {
            return @"
<?xml version=""1.0""?>
<pnp:Provisioning xmlns:pnp=""http://schemas.dev.office.com/PnP/2018/01/ProvisioningSchema"">
  <pnp:Preferences Generator=""OfficeDevPnP.Core, Version=2.25.1804.1, Culture=neutral, PublicKeyToken=5e633289e95c321a"" />
  <pnp:Templates ID=""CONTAINER-TEMPLATE-0D29EAF7385041C2BE5D330E6983D6E2"">
    <pnp:ProvisioningTemplate ID=""TEMPLATE-0D29EAF7385041C2BE5D330E6983D6E2"" Version=""1"" BaseSiteTemplate=""SITEPAGEPUBLISHING#0"" Scope=""RootSite"">
      <pnp:WebSettings NoCrawl=""false"" WelcomePage=""SitePages/Home.aspx"" />
      <pnp:ClientSidePages>
        <pnp:ClientSidePage PageName=""Home.aspx"" PromoteAsNewsArticle=""false"" Overwrite=""true"" Layout=""Home"">
          <pnp:Sections>
            <pnp:Section Order=""1"" Type=""TwoColumn"">
              <pnp:Controls>
                <pnp:CanvasControl WebPartType=""Text"" ControlId=""3744d388-9270-4c60-9013-76c1bab75b26"" Order=""1"" Column=""1"">
                  <pnp:CanvasControlProperties>
                    <pnp:CanvasControlProperty Key=""Text"" Value=""Meldevia Provisioning Testing Site design OOTBSiteDesign2 ..."" />
                  </pnp:CanvasControlProperties>
                </pnp:CanvasControl>
                <pnp:CanvasControl WebPartType=""Custom"" JsonControlData=""{ &quot;serverProcessedContent&quot;: {&quot;htmlStrings&quot;:{},&quot;searchablePlainTexts&quot;:{},&quot;imageSources&quot;:{},&quot;links&quot;:{}}, &quot;properties&quot;: {&quot;description&quot;:&quot;People Directory&quot;}}"" ControlId=""1cbb3ad6-2d5c-4f0f-a85f-0612386c0544"" Order=""1"" Column=""2"" />
              </pnp:Controls>
            </pnp:Section>
          </pnp:Sections>
        </pnp:ClientSidePage>
      </pnp:ClientSidePages>
    </pnp:ProvisioningTemplate>
  </pnp:Templates>
</pnp:Provisioning>
";
        }
    }

    /// <summary>
    /// Static form of the built-in designs that works on a context owned by the caller; it neither
    /// opens nor disposes one.
    /// </summary>
    public class OOTBSites
    {
        /// <summary>
        /// ThreadStatic gives each thread its own log, so OOTBSiteDesign2 calls on different
        /// threads do not mix messages.
        /// </summary>
        [ThreadStatic]
        private static string logcontent = "";

        /// <summary>
        /// Same case-sensitive dispatch as the instance ProvisionOOTBSite; the request timeout
        /// stays as the caller set it.
        /// </summary>
        public static string ProvisionOOTBSite(ClientContext ctx, string ProvisionActionName)
        {
            if (ProvisionActionName == "OOTBSiteSample1")
                return OOTBSiteDesign1(ctx);

            if (ProvisionActionName == "OOTBSiteSample2")
                return OOTBSiteDesign2(ctx);

            throw new Exception("Site design: '" + ProvisionActionName + "' not found");
        }

        #region OOTBSites
        private static string OOTBSiteDesign1(ClientContext ctx)
        {
            var pagename = "home.aspx";

            var page = ClientSidePage.Load(ctx, pagename);

            ClientSideText myText = new ClientSideText
            {
                Text = "<b>Meldevia Provisioning</b> Testing - OOTBSiteDesign1 ... "
            };

            page.AddControl(myText);

            IEnumerable<ClientSideComponent> components = page.AvailableClientSideComponents();
            var wpName = "People Directory";

            var peopleDirectoryComponent = components.Where(wp => wp.ComponentType == 1 && wp.Name == wpName).FirstOrDefault();

            if (peopleDirectoryComponent != null)
            {
                ClientSideWebPart peopleDirectory = new ClientSideWebPart(peopleDirectoryComponent)
                {
                    Order = 1
                };

                page.AddControl(peopleDirectory);
            }

            page.Save();
            page.Publish();

            return "OK - OOTBSiteSample1";
        }
        /// <summary>
        /// Same flow as the instance OOTBSiteDesign2, except that messages go to the per-thread
        /// log.
        /// </summary>
        private static string OOTBSiteDesign2(ClientContext ctx)
        {
            ClearLog();

            var templateName = "OOTBSiteDesign2Template" + Guid.NewGuid().ToString("N") + ".xml";

            var templateDir = Path.GetTempPath();

            ProvisioningTemplateApplyingInformation ptai = new ProvisioningTemplateApplyingInformation();
            ptai.MessagesDelegate = (string message, ProvisioningMessageType messageType) => { Log(String.Format("Message: {0} - {1}", messageType, message)); };

            var tempFile = templateDir + @"\" + templateName;

            System.IO.File.WriteAllText(tempFile, GetTemplateSample().Trim());

            XMLTemplateProvider provider = new XMLFileSystemTemplateProvider(templateDir, string.Empty);
            ProvisioningTemplate provisioningTemplate = provider.GetTemplate(templateName);
            System.IO.File.Delete(tempFile);

            ctx.Web.ApplyProvisioningTemplate(provisioningTemplate, ptai);

            return "OK - OOTBSiteDesign2: " + GetLogContent();
        }

        private static void Log(string msg)
        {
            logcontent += "\r\n" + msg;
        }
        private static void ClearLog()
        {
            logcontent = "";
        }
        private static string GetLogContent()
        {
            return logcontent;
        }
        private static string GetTemplateSample()
        {
            return @"
<?xml version=""1.0""?>
<pnp:Provisioning xmlns:pnp=""http://schemas.dev.office.com/PnP/2018/01/ProvisioningSchema"">
  <pnp:Preferences Generator=""OfficeDevPnP.Core, Version=2.25.1804.1, Culture=neutral, PublicKeyToken=5e633289e95c321a"" />
  <pnp:Templates ID=""CONTAINER-TEMPLATE-0D29EAF7385041C2BE5D330E6983D6E2"">
    <pnp:ProvisioningTemplate ID=""TEMPLATE-0D29EAF7385041C2BE5D330E6983D6E2"" Version=""1"" BaseSiteTemplate=""SITEPAGEPUBLISHING#0"" Scope=""RootSite"">
      <pnp:WebSettings NoCrawl=""false"" WelcomePage=""SitePages/Home.aspx"" />
      <pnp:ClientSidePages>
        <pnp:ClientSidePage PageName=""Home.aspx"" PromoteAsNewsArticle=""false"" Overwrite=""true"" Layout=""Home"">
          <pnp:Sections>
            <pnp:Section Order=""1"" Type=""TwoColumn"">
              <pnp:Controls>
                <pnp:CanvasControl WebPartType=""Text"" ControlId=""3744d388-9270-4c60-9013-76c1bab75b26"" Order=""1"" Column=""1"">
                  <pnp:CanvasControlProperties>
                    <pnp:CanvasControlProperty Key=""Text"" Value=""Meldevia Provisioning Testing Site design OOTBSiteDesign2 ..."" />
                  </pnp:CanvasControlProperties>
                </pnp:CanvasControl>
                <pnp:CanvasControl WebPartType=""Custom"" JsonControlData=""{ &quot;serverProcessedContent&quot;: {&quot;htmlStrings&quot;:{},&quot;searchablePlainTexts&quot;:{},&quot;imageSources&quot;:{},&quot;links&quot;:{}}, &quot;properties&quot;: {&quot;description&quot;:&quot;People Directory&quot;}}"" ControlId=""1cbb3ad6-2d5c-4f0f-a85f-0612386c0544"" Order=""1"" Column=""2"" />
              </pnp:Controls>
            </pnp:Section>
          </pnp:Sections>
        </pnp:ClientSidePage>
      </pnp:ClientSidePages>
    </pnp:ProvisioningTemplate>
  </pnp:Templates>
</pnp:Provisioning>
";
        }
        #endregion
    }
}
