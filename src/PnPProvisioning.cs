/*
 * Exposes HTTP POST endpoints under the controller's route prefix. Each endpoint passes a site URL
 * and a template or design name to an injected IPnPProvisioningManager and returns the manager's
 * text with 200 OK. ProvisionData is the request body for the root route, and its action name
 * chooses between applying a template and running a built-in design.
 * NullPnPProvisioningManagerForOnPrem implements the same interface with every member throwing
 * NotImplementedException, so any endpoint backed by it fails.
 */
namespace PnP.BLL
{
    using System.Threading.Tasks;
    using System.Web.Http;
    using Meldevia365.BLL.WebApiMediaTypeFormatters;

    /// <summary>
    /// Body of the root POST; PnPTemplate is only consulted when ProvisionActionName is exactly
    /// "PnPTemplate".
    /// </summary>
    public class ProvisionData
    {
        public string SiteUrl { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string ProvisionActionName { get; set; }

        public string PnPTemplate { get; set; }
    }

    [RoutePrefix("api/meldevia/pnp/provisioning")]
    public class PnPProvisioningController : ApiController
    {
        private readonly IPnPProvisioningManager _pnPProvisioningManager;

        public PnPProvisioningController(IPnPProvisioningManager pnPProvisioningManager)
        {
            _pnPProvisioningManager = pnPProvisioningManager;
        }

        [HttpPost]
        [Route]
        [AllowUnsafeHtmlFilter]
        public IHttpActionResult Post(ProvisionData provisionData)
        {
            string json;

            // Exact, case-sensitive match: "PnPTemplate" applies the XML in PnPTemplate, while any
            // other name, e.g. "OOTBSiteSample1", is treated as a built-in design, and unknown
            // names throw inside the manager.
            if(provisionData.ProvisionActionName == "PnPTemplate")
                json = _pnPProvisioningManager.ApplyPnPTemplate(provisionData.SiteUrl, provisionData.PnPTemplate);
            else
                json = _pnPProvisioningManager.ProvisionOOTBSite(provisionData.SiteUrl, provisionData.ProvisionActionName);

            return Ok(json);
        }

        [HttpPost]
        [Route("pnptemplate")]
        public IHttpActionResult ProvisionPnPTemplate(string url, string pnpTemplate)
        {
            var json = _pnPProvisioningManager.ApplyPnPTemplate(url, pnpTemplate);
            return Ok(json);
        }

        [HttpPost]
        [Route("ootbsite")]
        public IHttpActionResult ProvisionOOTBSite(string url, string provisionActionName)
        {
            var json = _pnPProvisioningManager.ProvisionOOTBSite(url, provisionActionName);
            return Ok(json);
        }
    }

    public class NullPnPProvisioningManagerForOnPrem : IPnPProvisioningManager
    {
        public string ApplyPnPTemplate(string url, string template)
        {
            throw new System.NotImplementedException();
        }

        public Task<string> CreateModernTeamSite(Microsoft.SharePoint.Client.ClientContext tenantContext, string alias, string displayName, string descr, string classification, bool isPublic = true, string lcid = "1033")
        {
            throw new System.NotImplementedException();
        }

        public Task<string> CreateModernTeamSiteMeldeviaSpecial(string accessToken, Microsoft.SharePoint.Client.ClientContext tenantContext, System.Net.Http.HttpClient httpClient, string alias, string displayName, string descr, string classification, bool isPublic = true, string lcid = "1033")
        {
            throw new System.NotImplementedException();
        }

        public string ProvisionOOTBSite(string url, string ProvisionActionName)
        {
            throw new System.NotImplementedException();
        }
    }
}
