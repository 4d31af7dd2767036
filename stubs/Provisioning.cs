// Stand-in for PnP Core's template provisioning (OfficeDevPnP.Core.Framework.Provisioning):
// reads a template of the PnP provisioning schema, elements by their local names, and applies
// what the stand-in keeps (client-side pages, the welcome page) to a stand-in site.
namespace OfficeDevPnP.Core.Framework.Provisioning.Model
{
    using System.Collections.Generic;

    public class ProvisioningTemplate
    {
        public string Id { get; set; }

        public string WelcomePage { get; set; }

        public List<TemplatePage> ClientSidePages { get; } = new List<TemplatePage>();

        public List<string> OtherElements { get; } = new List<string>();
    }

    public class TemplatePage
    {
        public string PageName { get; set; }

        public bool Overwrite { get; set; }

        public List<TemplateControl> Controls { get; set; }
    }

    public class TemplateControl
    {
        public string WebPartType { get; set; }

        public int Order { get; set; }

        public string Text { get; set; }

        public string JsonControlData { get; set; }
    }
}

namespace OfficeDevPnP.Core.Framework.Provisioning.Providers.Xml
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using OfficeDevPnP.Core.Framework.Provisioning.Model;

    public abstract class XMLTemplateProvider
    {
        public abstract ProvisioningTemplate GetTemplate(string uri);

        protected static ProvisioningTemplate Parse(XDocument document, string uri)
        {
            var root = document.Descendants().FirstOrDefault(e => e.Name.LocalName == "ProvisioningTemplate");
            if (root == null)
            {
                throw new InvalidOperationException("No ProvisioningTemplate in " + uri);
            }

            var template = new ProvisioningTemplate { Id = (string)root.Attribute("ID") };
            foreach (var element in root.Elements())
            {
                if (element.Name.LocalName == "WebSettings")
                {
                    template.WelcomePage = (string)element.Attribute("WelcomePage");
                }
                else if (element.Name.LocalName == "ClientSidePages")
                {
                    template.ClientSidePages.AddRange(element.Elements().Select(page => new TemplatePage
                    {
                        PageName = (string)page.Attribute("PageName"),
                        Overwrite = (bool?)page.Attribute("Overwrite") ?? false,
                        Controls = page.Descendants().Where(e => e.Name.LocalName == "CanvasControl").Select(control => new TemplateControl
                        {
                            WebPartType = (string)control.Attribute("WebPartType"),
                            Order = (int?)control.Attribute("Order") ?? 0,
                            Text = (string)control.Descendants().FirstOrDefault(p => (string)p.Attribute("Key") == "Text")?.Attribute("Value"),
                            JsonControlData = (string)control.Attribute("JsonControlData"),
                        }).ToList(),
                    }));
                }
                else
                {
                    template.OtherElements.Add(element.Name.LocalName);
                }
            }

            return template;
        }
    }

    public class XMLFileSystemTemplateProvider : XMLTemplateProvider
    {
        private readonly string folder;

        public XMLFileSystemTemplateProvider(string connectionString, string container)
        {
            folder = Path.Combine(connectionString, container);
        }

        public override ProvisioningTemplate GetTemplate(string uri)
        {
            return Parse(XDocument.Load(Path.Combine(folder, uri)), uri);
        }
    }
}

namespace OfficeDevPnP.Core.Framework.Provisioning.ObjectHandlers
{
    using System.IO;
    using Microsoft.SharePoint.Client;
    using Newtonsoft.Json.Linq;
    using OfficeDevPnP.Core.Framework.Provisioning.Model;
    using OfficeDevPnP.Core.Pages;
    using SharePoint.StandIn;

    public enum ProvisioningMessageType
    {
        Progress,
        Warning,
    }

    public delegate void ProvisioningMessagesDelegate(string message, ProvisioningMessageType messageType);

    public class ProvisioningTemplateApplyingInformation
    {
        public ProvisioningMessagesDelegate MessagesDelegate { get; set; }
    }

    public static class WebExtensions
    {
        /// <summary>
        /// Only the welcome page and client-side pages are written, and every other template
        /// element is just reported as a skipped warning, unlike PnP Core, which applies the whole
        /// template.
        /// </summary>
        public static void ApplyProvisioningTemplate(this Web web, ProvisioningTemplate template, ProvisioningTemplateApplyingInformation applyingInformation)
        {
            var report = applyingInformation.MessagesDelegate ?? ((message, messageType) => { });
            report("Applying template " + template.Id, ProvisioningMessageType.Progress);
            foreach (var element in template.OtherElements)
            {
                report("The stand-in does not keep " + element + ": skipped", ProvisioningMessageType.Warning);
            }

            if (template.WelcomePage != null)
            {
                var folder = SharePointServer.SiteFolder(web.Url);
                Directory.CreateDirectory(folder);
                // The welcome page is kept as WelcomePage.txt in the site folder, whereas PnP Core
                // sets it on the site's root folder.
                File.WriteAllText(Path.Combine(folder, "WelcomePage.txt"), template.WelcomePage);
                report("WebSettings: WelcomePage " + template.WelcomePage, ProvisioningMessageType.Progress);
            }

            foreach (var templatePage in template.ClientSidePages)
            {
                var page = new ClientSidePage(web.Url, templatePage.PageName);
                if (page.Exists && !templatePage.Overwrite)
                {
                    report("ClientSidePage " + templatePage.PageName + " exists and Overwrite is false: left as it is", ProvisioningMessageType.Warning);
                    continue;
                }

                foreach (var control in templatePage.Controls)
                {
                    page.AddControl(control.WebPartType == "Text" ? new ClientSideText { Text = control.Text } : (object)new JObject { ["WebPart"] = control.WebPartType, ["Order"] = control.Order, ["JsonControlData"] = control.JsonControlData });
                }

                page.Publish();
                report("ClientSidePage " + templatePage.PageName, ProvisioningMessageType.Progress);
            }
        }
    }
}
