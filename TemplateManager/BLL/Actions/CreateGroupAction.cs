using System;
using System.Xml;
using System.Xml.Serialization;
using TemplateManager.BLL.Actions;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;

namespace TemplateManager.BLL.Actions
{
    /// <summary>
    /// Returns the existing group with this name, or creates it when the lookup fails.
    /// </summary>
    [Serializable]
    public class CreateGroupAction : SiteProvisioningAction
    {
        /// <summary>
        /// The scope at which to provision the group: site or web
        /// </summary>
        [XmlAttribute("scope")]
        public ActionScope Scope { get; set; }

        /// <summary>
        /// The name of the group
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// The description of the group
        /// </summary>
        [XmlAttribute("description")]
        public string Description { get; set; }

        /// <summary>
        /// Indicates whether everyone is allowed to view the members of this group.
        /// </summary>
        [XmlAttribute("allowEveryoneToViewMembers")]
        public bool AllowEveryoneToViewMembers { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            if (Scope != ActionScope.Site && Scope != ActionScope.Web)
            {
                throw new ArgumentException();
            }

            Web scopedWeb = Scope == ActionScope.Web ? actionUtils.Web : actionUtils.Context.Site.RootWeb;

            // GetByName on the scoped web's SiteGroups.
            var g = scopedWeb.SiteGroups.GetByName(this.Name);
            actionUtils.Context.Load(g);

            try
            {
                // Any exception from this query, not only "not found", is taken to mean the group
                // is absent and leads to creation.
                actionUtils.Context.ExecuteQueryRetry();
                //If we got to this point without exception, the group exists, so we can return
                return g;
            }
            catch (Exception) { }

            g = scopedWeb.SiteGroups.Add(new GroupCreationInformation
            {
                Title = this.Name,
                Description = this.Description
            });
            actionUtils.Context.Load(g);

            actionUtils.Context.ExecuteQueryRetry();

            // The visibility flag is changed only when the group is newly created, and it needs a
            // separate update and query. An existing group keeps its current setting.
            if (AllowEveryoneToViewMembers)
            {
                g.OnlyAllowMembersViewMembership = false;
                g.Update();
                actionUtils.Context.ExecuteQueryRetry();
            }

            return g;
        }
    }
}
