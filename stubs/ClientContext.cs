// Stand-in for the SharePoint client library (Microsoft.SharePoint.Client) and the PnP Core
// extension methods that src/ calls on it: a context for a site URL, whose site the stand-in
// server (SharePointServer) keeps as a folder. Written from the callers in src/.
namespace Microsoft.SharePoint.Client
{
    using System;
    using System.Linq.Expressions;
    using System.Threading.Tasks;

    public class ClientContext : IDisposable
    {
        public ClientContext(string url)
        {
            Web = new Web { Url = url.TrimEnd('/') };
        }

        public int RequestTimeout { get; set; }

        public Web Web { get; }

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals)
        {
        }

        public void Dispose()
        {
        }
    }

    public class Web
    {
        public string Url { get; internal set; }
    }

    public static class ClientContextExtensions
    {
        public static void ExecuteQueryRetry(this ClientContext clientContext)
        {
        }

        public static TResult EnsureProperty<T, TResult>(this T clientObject, Expression<Func<T, TResult>> property) where T : Web
        {
            return property.Compile()(clientObject);
        }

        public static ClientContext Clone(this ClientContext clientContext, string siteUrl)
        {
            return new ClientContext(siteUrl) { RequestTimeout = clientContext.RequestTimeout };
        }

        public static Task<string> GetRequestDigest(this ClientContext clientContext)
        {
            return Task.FromResult(Guid.NewGuid().ToString("N") + "," + DateTime.UtcNow.ToString("R"));
        }
    }
}
