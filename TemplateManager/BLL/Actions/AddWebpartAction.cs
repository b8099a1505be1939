/*
 * Imports a web part from its XML definition into a zone of an existing page in the scoped web.
 * Execute locates the page from Src, GetWebpartXml builds the XML with optional variable
 * replacement and property substitution, and AddWebpart queues the import and placement. The retry
 * loop then sends them. Nothing happens when no WebpartObject is configured, and the action always
 * returns null.
 */
using System;
using System.Xml.Serialization;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.WebParts;
using OfficeDevPnP.Core.Utilities;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public class AddWebpartAction : SiteProvisioningAction
    {
        [XmlAttribute("src")]
        public string Src { get; set; }

        [XmlElement("WebpartObject")]
        public DeployFileAction.WebpartObject WebpartObject { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            if (WebpartObject != null)
            {
                var scopedWeb = GetScopedWeb(actionUtils);

                var currentfileUrl = scopedWeb.EnsureProperty(w => w.ServerRelativeUrl).TrimEnd('/') + "/" +
                                     actionUtils.ReplaceVariables(Src);
                var currentFile = scopedWeb.GetFileByServerRelativeUrl(currentfileUrl);
                actionUtils.Context.ExecuteQueryRetry();
                AddWebpart(actionUtils, scopedWeb, currentFile);

                // At most four attempts are made. Failures on the first three wait 500 ms before
                // retrying, and a failure when tries is 3 is rethrown.
                for (var tries = 0; tries < 5; tries++)
                {
                    try
                    {
                        actionUtils.Context.ExecuteQueryRetry();
                        break;
                    }
                    catch
                    {
                        if (tries >= 3)
                            throw;
                        else
                            System.Threading.Thread.Sleep(500);
                    }
                }
            }

            return null;
        }

        private void AddWebpart(ActionUtils actionUtils, Web scopedWeb, File file)
        {
            var manager = file.GetLimitedWebPartManager(PersonalizationScope.Shared);

            var webpartXml = GetWebpartXml(actionUtils, scopedWeb);

            var zoneID = WebpartObject.Webpart.ZoneId;
            // PartOrder is stored as text, and int.Parse throws on a non-numeric value before
            // anything is imported.
            var webpartOrder = int.Parse(WebpartObject.Webpart.PartOrder);

            var importWebPart = manager.ImportWebPart(webpartXml);
            manager.AddWebPart(importWebPart.WebPart, zoneID, webpartOrder);
        }

        private string GetWebpartXml(ActionUtils actionUtils, Web scopedWeb)
        {
            var moduleXml = "";
            // With KeepVariables set, variable tokens stay in the XML as written.
            if (WebpartObject.Webpart.KeepVariables)
            {
                moduleXml = WebpartObject.Webpart.WebpartXml.ToString();
            }
            else
            {
                moduleXml = actionUtils.ReplaceVariables(WebpartObject.Webpart.WebpartXml.ToString());
            }

            //Properties can not be in the xml. These need changes to be replaced. 
            if (WebpartObject.Properties != null)
                foreach (var property in WebpartObject.Properties)
                {
                    var propValue = property.Value;
                    var toReplace = property.Name;
                    //Alter the value if this is a translation
                    if (property.Translation != null)
                        propValue =
                            actionUtils.SetValueForCultureStrategy.GetTranslationValue(scopedWeb,
                                property.Translation);

                    // Every occurrence of the property name is replaced as plain text. For
                    // example, a name "[Title]" with value "News" rewrites all "[Title]" tokens. A
                    // translation, when present, supplies the value for the scoped web instead.
                    moduleXml = moduleXml.Replace(toReplace, propValue);
                }

            return moduleXml;
        }
    }
}
