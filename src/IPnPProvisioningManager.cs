/*
 * Declares what the provisioning controller calls: apply an XML template to a site, run a named
 * built-in site design, or asynchronously create a modern team site and get its URL.
 */
namespace PnP.BLL
{
    using System.Threading.Tasks;
    using Microsoft.SharePoint.Client;
    using System.Net.Http;

    public interface IPnPProvisioningManager
    {
        /// <summary>
        /// Applys IProvisioningTemplate to current web.
        /// </summary>
        /// <param name="url">Url of Site</param>
        /// <param name="template">Xml Template</param>
        string ApplyPnPTemplate(string url, string template);
        string ProvisionOOTBSite(string url, string ProvisionActionName);

        Task<string> CreateModernTeamSite(ClientContext tenantContext, string alias, string displayName, string descr, string classification, bool isPublic = true, string lcid = "1033");
        /// <summary>
        /// Variant that posts the creation request itself, using the given bearer token and
        /// HttpClient.
        /// </summary>
        Task<string> CreateModernTeamSiteMeldeviaSpecial(string accessToken, ClientContext tenantContext, HttpClient httpClient, string alias, string displayName, string descr, string classification, bool isPublic = true, string lcid = "1033");
    }
}
