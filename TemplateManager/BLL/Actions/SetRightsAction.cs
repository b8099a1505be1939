/*
 * Grants a site group a role on the current web, first breaking permission inheritance if the web
 * still inherits. Only Web scope is accepted; any other scope throws ArgumentException.
 */
namespace TemplateManager.BLL.Actions
{
    using Microsoft.SharePoint.Client;
    using System;

    [Serializable]
    public class SetRightsAction : SiteProvisioningAction
    {
        /// <summary>
        /// These properties carry no XML attributes, so XML serialization maps them as elements
        /// named after the properties.
        /// </summary>
        public ActionScope Scope { get; set; }
        public string GroupName { get; set; }
        public RoleType RoleType { get; set; }
        public string RoleName { get; set; }

        protected override object Execute(ActionUtils actionUtils)
        {
            RoleAssignmentCollection roleAssignments = null;

            if (Scope == ActionScope.Web)
            {
                roleAssignments = actionUtils.Web.RoleAssignments;
                if (!actionUtils.Web.EnsureProperty(w => w.HasUniqueRoleAssignments))
                {
                    // Both arguments are false, so the web copies no role assignments from its
                    // parent and child scopes keep their own.
                    actionUtils.Web.BreakRoleInheritance(false, false);
                    actionUtils.Context.ExecuteQueryRetry();
                }
            }
            else
            {
                throw new System.ArgumentException();
            }

            // Retrieve role definition
            var roleDefinition = string.IsNullOrEmpty(this.RoleName) ? actionUtils.Web.RoleDefinitions.GetByType(this.RoleType) : actionUtils.Web.RoleDefinitions.GetByName(this.RoleName);
            // The group is looked up in the site collection's groups through the root web, not the
            // current web.
            var group = actionUtils.Context.Site.RootWeb.SiteGroups.GetByName(this.GroupName);
            actionUtils.Context.Load(roleDefinition);
            actionUtils.Context.Load(group);
            actionUtils.Context.Load(roleAssignments);
            actionUtils.Context.ExecuteQueryRetry();

            // Create role definition binding collections
            RoleDefinitionBindingCollection collection = new RoleDefinitionBindingCollection(actionUtils.Context);
            collection.Add(roleDefinition);

            // Add group to web's role assignments
            roleAssignments.Add(group, collection);
            // The new assignment binds exactly the one role definition to the group.
            actionUtils.Context.ExecuteQueryRetry();

            return null;
        }
    }
}
