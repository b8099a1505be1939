using System;
using System.Linq;
using System.Xml.Serialization;
using TemplateManager.BLL.Actions;
using Microsoft.SharePoint.Client;

namespace TemplateManager.BLL.Actions
{
    /// <summary>
    /// Ensures a direct child web exists at Url, then runs the nested actions against it.
    /// </summary>
    [Serializable]
    public class CreateSubWebAction : SiteProvisioningAction
    {
        /// <summary>
        /// The site definition or site template to be used for creating the new Web site.
        /// </summary>
        public string Webtemplate { get; set; }
        
        /// <summary>
        /// URL for the Web site.
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// Title for the Web site. 
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// The sub web actions
        /// </summary>
        public ActionSet SubWebActions { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            // Webs and ServerRelativeUrl must be loaded before the comparison below can read them.
            actionUtils.Web.EnsureProperties(w => w.Webs, w => w.ServerRelativeUrl);
            // Only direct children are searched, and the match ignores case. For example, parent
            // "/sites/a" with Url "team" matches "/sites/a/team".
            var w1 = actionUtils.Web.Webs.FirstOrDefault(w => w.ServerRelativeUrl.Equals(actionUtils.Web.ServerRelativeUrl + "/" + this.Url, StringComparison.InvariantCultureIgnoreCase));
            //Check if web already exist
            if (w1 == null)
            {
                // The new web inherits the parent's permissions.
                w1 = actionUtils.Web.Webs.Add(new WebCreationInformation
                {
                    WebTemplate = this.Webtemplate,
                    Url = this.Url,
                    Title = this.Title,
                    UseSamePermissionsAsParentSite = true
                });
                actionUtils.Context.Load(w1);
                actionUtils.Context.ExecuteQueryRetry();
            }
            // Nested actions run whether the web was just created or already existed.
            if(this.SubWebActions != null && this.SubWebActions.Actions != null && this.SubWebActions.Actions.Any())
            {
                this.SubWebActions.Deploy(actionUtils.Context, w1, actionUtils.TemplateRoot, actionUtils);
            }

            return w1;
        }
    }
}
