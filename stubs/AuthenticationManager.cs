// Stand-in for PnP Core's AuthenticationManager: the app-only sign-in is a service that is
// not rebuilt here; it only hands back a context for the URL.
namespace OfficeDevPnP.Core
{
    using Microsoft.SharePoint.Client;

    public class AuthenticationManager
    {
        public ClientContext GetAppOnlyAuthenticatedContext(string siteUrl, string appId, string appSecret)
        {
            return new ClientContext(siteUrl);
        }
    }
}
