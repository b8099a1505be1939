using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using TemplateManager.BLL.Actions;
using Microsoft.SharePoint.Client;

namespace TemplateManager.BLL.Actions
{
    /// <summary>
    /// Creates a role definition on the root web of the site collection, unless one with this name
    /// already exists.
    /// </summary>
    [Serializable]
    public class CreateRoleDefinitionAction : SiteProvisioningAction
    {

        /// <summary>
        /// The scope of the operation to perform: Site
        /// </summary>
        [XmlAttribute("scope")]
        public ActionScope Scope { get; set; }

        /// <summary>
        /// The name of the role definition to create
        /// </summary>
        [XmlAttribute("name")]
        public string Name { get; set; }

        /// <summary>
        /// A description of the role definition
        /// </summary>
        [XmlAttribute("description")]
        public string Description { get; set; }

        /// <summary>
        /// A collection of permission kind
        /// </summary>
        public PermissionKind[] PermissionKinds { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            // Only Site scope is accepted; Web scope throws as well.
            if (Scope != ActionScope.Site)
            {
                throw new ArgumentException();
            }

            var roleDefinition = actionUtils.Context.Site.RootWeb.RoleDefinitions.GetByName(this.Name);

            actionUtils.Context.Load(roleDefinition);
            try
            {
                actionUtils.Context.ExecuteQueryRetry();
                //If we got to this point without exception, the role definition exists, so we can return
                return roleDefinition;
            }
            catch (Exception) { }

            BasePermissions basePermission = new BasePermissions();
            // A null PermissionKinds produces a role definition with an empty permission mask.
            if (this.PermissionKinds != null)
            {
                // Each kind is set on the same mask, so a listed duplicate has no extra effect.
                this.PermissionKinds.ToList().ForEach(pk => basePermission.Set(pk));
            }
            RoleDefinitionCreationInformation roleDefinitionCreationInformation = new RoleDefinitionCreationInformation
            {
                BasePermissions = basePermission,
                Name = this.Name,
                Description = this.Description
            };

            actionUtils.Context.Site.RootWeb.RoleDefinitions.Add(roleDefinitionCreationInformation);
            actionUtils.Context.ExecuteQueryRetry();

            // The creation information is returned here, while the existing-definition path
            // returns a RoleDefinition, so callers get different types.
            return roleDefinitionCreationInformation;
        }
    }
}
