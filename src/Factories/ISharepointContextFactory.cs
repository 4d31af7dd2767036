/*
 * Hands out a SharePoint client context signed in app-only for a given site URL.
 */
namespace Meldevia365.BLL.Factories
{
    using Microsoft.SharePoint.Client;

    public interface ISharepointContextFactory
    {
        ClientContext GetAppOnlyClientContext(string url);
    }
}
