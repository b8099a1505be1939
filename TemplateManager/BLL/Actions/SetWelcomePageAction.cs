using System;
using Microsoft.SharePoint.Client;
using System.Xml;
using System.Xml.Serialization;

namespace TemplateManager.BLL.Actions
{
    /// <summary>
    /// Indsætter sideskabelon på site
    /// </summary>
    [Serializable]
    public class SetWelcomePageAction : SiteProvisioningAction
    {
        /// <summary>
        /// Sti til sideskabelon
        /// </summary>
        [XmlAttribute("src")]
        public string Src { get; set; }

        /// <summary>
        /// Variables are replaced before leading '/' is trimmed, so a value that starts with a
        /// slash still gives a relative welcome page.
        /// </summary>
        protected override object Execute(ActionUtils actionUtils)
        {
            // Get file path
            string fileName = actionUtils.ReplaceVariables(Src).TrimStart('/');

            // Set welcome page
            actionUtils.Web.RootFolder.WelcomePage = fileName;
            // This only queues the change; the query below sends it.
            actionUtils.Web.RootFolder.Update();

            // Load
            actionUtils.Context.Load(actionUtils.Web, w => w.RootFolder.WelcomePage);

            actionUtils.Context.ExecuteQueryRetry(10, 500);

            return null;
        }
    }
}
