// Stand-in for SharePoint Online CSOM, kept in memory: the role assignments of a web, list or item (the state's
// "roleAssignments"; an object without unique role assignments shows its parent's and cannot be changed).
using System;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class RoleAssignment : ClientObject
    {
        private readonly Func<SharePointState, Securable> _securable;

        internal RoleAssignment(ClientRuntimeContext context, Func<SharePointState, Securable> securable, Func<SharePointState, int?> principalId)
            : base(context, state => securable(state)?.Effective.Find(a => a.PrincipalId == principalId(state)))
        {
            _securable = securable;
        }

        /// <summary>Removes the assignment; the request fails when the object inherits its role assignments.</summary>
        public void DeleteObject()
        {
            Context.Enqueue(state =>
            {
                RoleAssignmentData assignment = Require<RoleAssignmentData>(state);
                RoleAssignmentCollection.Unique(_securable(state)).Own.Remove(assignment);
                state.Changed = true;
            });
        }
    }

    public class RoleAssignmentCollection : ClientObjectCollection<RoleAssignment>
    {
        private readonly Func<SharePointState, Securable> _securable;

        internal RoleAssignmentCollection(ClientRuntimeContext context, Func<SharePointState, Securable> securable)
            : base(context, state => securable(state)?.Effective, data => new RoleAssignment(context, securable, state => ((RoleAssignmentData)data).PrincipalId))
        {
            _securable = securable;
        }

        /// <summary>
        /// Gives a user or group the role definitions (added to those it has); the request fails when the object
        /// inherits its role assignments.
        /// </summary>
        public RoleAssignment Add(Principal principal, RoleDefinitionBindingCollection roleBindings)
        {
            Context.Enqueue(state =>
            {
                Securable securable = Unique(_securable(state));
                int principalId = Principal.IdOf(principal.Require<object>(state));
                RoleAssignmentData assignment = securable.Own.Find(a => a.PrincipalId == principalId);
                if (assignment == null)
                {
                    securable.Own.Add(assignment = new RoleAssignmentData { PrincipalId = principalId });
                }
                assignment.RoleDefinitionIds = assignment.RoleDefinitionIds.Union(roleBindings.Ids(state)).ToList();
                state.Changed = true;
            });
            return new RoleAssignment(Context, _securable, state => principal.Resolve(state) is object data ? Principal.IdOf(data) : (int?)null);
        }

        internal static Securable Unique(Securable securable)
        {
            if (securable == null)
            {
                throw new ServerException("The object does not exist.", "Microsoft.SharePoint.Client.ResourceNotFoundException");
            }
            if (!securable.HasUnique)
            {
                throw new ServerException("This operation is not allowed on an object that inherits permissions.", "Microsoft.SharePoint.SPException");
            }
            return securable;
        }
    }
}
