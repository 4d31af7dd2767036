// Stand-in for PnP Core's modern pages (OfficeDevPnP.Core.Pages): a page is a JSON file under
// the site's SitePages folder in the stand-in server (SharePointServer), its controls in order;
// the components a site offers are those its components.json lists.
namespace OfficeDevPnP.Core.Pages
{
    using System.Collections.Generic;
    using System.IO;
    using Microsoft.SharePoint.Client;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using SharePoint.StandIn;

    public class ClientSidePage
    {
        private readonly string siteFolder;
        private readonly string file;
        private JObject data;

        internal ClientSidePage(string siteUrl, string name)
        {
            siteFolder = SharePointServer.SiteFolder(siteUrl);
            file = Path.Combine(siteFolder, "SitePages", name.ToLowerInvariant() + ".json");
            data = new JObject { ["Name"] = name, ["Published"] = false, ["Controls"] = new JArray() };
        }

        internal bool Exists
        {
            get { return File.Exists(file); }
        }

        public static ClientSidePage Load(ClientContext ctx, string name)
        {
            var page = new ClientSidePage(ctx.Web.Url, name);
            if (page.Exists)
            {
                page.data = JObject.Parse(File.ReadAllText(page.file));
            }

            return page;
        }

        public void AddControl(object control)
        {
            ((JArray)data["Controls"]).Add(JObject.FromObject(control));
        }

        /// <summary>
        /// Components come from the site folder's components.json, or an empty list when that file
        /// is absent, unlike PnP Core, which asks the site for the components it offers.
        /// </summary>
        public List<ClientSideComponent> AvailableClientSideComponents()
        {
            var components = Path.Combine(siteFolder, "components.json");
            return File.Exists(components) ? JsonConvert.DeserializeObject<List<ClientSideComponent>>(File.ReadAllText(components)) : new List<ClientSideComponent>();
        }

        public void Save()
        {
            Write(false);
        }

        public void Publish()
        {
            Write(true);
        }

        private void Write(bool published)
        {
            data["Published"] = published;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, data.ToString());
        }
    }

    public class ClientSideText
    {
        public string Text { get; set; }
    }

    public class ClientSideWebPart
    {
        public ClientSideWebPart(ClientSideComponent component)
        {
            WebPart = component.Name;
        }

        public string WebPart { get; }

        public int Order { get; set; }
    }

    public class ClientSideComponent
    {
        public int ComponentType { get; set; }

        public string Name { get; set; }
    }
}
