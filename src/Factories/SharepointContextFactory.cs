/*
 * Builds an app-only client context for a URL on every call, signing in with the ClientId and
 * ClientSecret read from appSettings. A missing key is passed on as null.
 */
namespace Meldevia365.BLL.Factories
{
    using System.Configuration;
    using Microsoft.SharePoint.Client;
    using OfficeDevPnP.Core;

    public class SharepointContextFactory : ISharepointContextFactory
    {
        public ClientContext GetAppOnlyClientContext(string url)
        {
            return new AuthenticationManager().GetAppOnlyAuthenticatedContext(url, ConfigurationManager.AppSettings["ClientId"], ConfigurationManager.AppSettings["ClientSecret"]);
        }
    }
}
