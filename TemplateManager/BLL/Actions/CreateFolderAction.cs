/*
 * Ensures a chain of folders below the root folder of the current web or of the site root web, and
 * returns the deepest one. After variable replacement the path is split on '/'. Each segment is
 * matched case-insensitively among the current folder's children, created if absent, and then
 * becomes the parent for the next segment.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using TemplateManager.BLL.Actions;
using Microsoft.SharePoint.Client;

namespace TemplateManager.BLL.Actions
{
    [Serializable]
    public class CreateFolderAction : SiteProvisioningAction
    {
        /// <summary>
        /// The scope at which to provision the folder: site or web
        /// </summary>
        [XmlAttribute("scope")]
        public ActionScope Scope { get; set; }

        [XmlAttribute("webRelativePath")]
        public string WebRelativePath { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            //Check the scope
            if (Scope != ActionScope.Web && Scope != ActionScope.Site)
                throw new ArgumentException();

            //Get web instance according scope
            var scopedWeb = Scope == ActionScope.Site ? actionUtils.Context.Site.RootWeb : actionUtils.Web;

            // Empty segments are dropped, so "/Docs//Reports/" gives Docs then Reports, and an
            // empty path returns the root folder itself.
            var WRP = actionUtils.ReplaceVariables(WebRelativePath).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            Folder current = scopedWeb.RootFolder;
            foreach (string subFolder in WRP)
            {
                Folder sub = current.EnsureProperty(f => f.Folders).FirstOrDefault(f => f.Name.Equals(subFolder, StringComparison.InvariantCultureIgnoreCase));
                if (sub == null)
                {
                    sub = current.EnsureProperty(f => f.Folders).Add(subFolder);
                    // Reloading the children and executing commits the new folder before the loop
                    // descends into it.
                    actionUtils.Context.Load(current, f => f.Folders);
                    actionUtils.Context.ExecuteQueryRetry();
                }

                current = sub;
            }
            return current;
        }
    }
}
