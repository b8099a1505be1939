// Stand-in for SharePoint Online CSOM, kept in memory: the permission levels (role definitions) of a site collection
// (the state's "roleDefinitions" of a site) and the bindings of them that a role assignment gives.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class RoleDefinition : ClientObject
    {
        internal RoleDefinition(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }
    }

    public class RoleDefinitionCollection : ClientObjectCollection<RoleDefinition>
    {
        private readonly Func<SharePointState, SiteData> _site;

        internal RoleDefinitionCollection(ClientRuntimeContext context, Func<SharePointState, SiteData> site)
            : base(context, state => site(state)?.RoleDefinitions, data => ById(context, site, ((RoleDefinitionData)data).Id))
        {
            _site = site;
        }

        /// <summary>The permission level with the name; the request fails when there is none.</summary>
        public RoleDefinition GetByName(string name)
        {
            return Find<RoleDefinitionData>(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase), "Microsoft.SharePoint.SPException",
                "Permission level '" + name + "' cannot be found.");
        }

        /// <summary>The permission level of the kind; the request fails when there is none.</summary>
        public RoleDefinition GetByType(RoleType roleType)
        {
            return Find<RoleDefinitionData>(d => d.RoleTypeKind == roleType, "Microsoft.SharePoint.SPException",
                "Permission level of type '" + roleType + "' cannot be found.");
        }

        /// <summary>Makes a permission level; the request fails when the name is taken.</summary>
        public RoleDefinition Add(RoleDefinitionCreationInformation parameters)
        {
            string name = parameters.Name;
            string description = parameters.Description;
            List<string> permissions = (parameters.BasePermissions?.Kinds ?? new HashSet<PermissionKind>()).Select(k => k.ToString()).ToList();
            Context.Enqueue(state =>
            {
                SiteData site = _site(state);
                if (site == null)
                {
                    throw new ServerException("The object does not exist.", "Microsoft.SharePoint.Client.ResourceNotFoundException");
                }
                if (string.IsNullOrEmpty(name) || site.RoleDefinitions.Any(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ServerException("The role definition name is already in use or not valid: " + name, "Microsoft.SharePoint.SPException");
                }
                int id = Math.Max(1073741924, site.RoleDefinitions.Max(d => d.Id) + 1);
                site.RoleDefinitions.Add(new RoleDefinitionData { Id = id, Name = name, Description = description, BasePermissions = permissions });
                state.Changed = true;
            });
            return new RoleDefinition(Context, state => _site(state)?.RoleDefinitions.Find(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)));
        }

        private static RoleDefinition ById(ClientRuntimeContext context, Func<SharePointState, SiteData> site, int id)
        {
            return new RoleDefinition(context, state => site(state)?.RoleDefinitions.Find(d => d.Id == id));
        }
    }

    public class RoleDefinitionCreationInformation
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public BasePermissions BasePermissions { get; set; }
    }

    /// <summary>The permissions a role definition grants.</summary>
    public class BasePermissions
    {
        internal HashSet<PermissionKind> Kinds { get; } = new HashSet<PermissionKind>();

        /// <summary>
        /// Adds the kind to the set as one entry; CSOM's BasePermissions keeps a bit mask instead,
        /// where Set(PermissionKind.FullMask) turns on every permission and
        /// Set(PermissionKind.EmptyMask) clears them all, while in this stub FullMask and EmptyMask
        /// are each stored as a single kind, and RoleDefinitionCollection.Add saves them under
        /// those names.
        /// </summary>
        public void Set(PermissionKind perm)
        {
            Kinds.Add(perm);
        }
    }

    /// <summary>The role definitions a role assignment is to give (RoleAssignmentCollection.Add).</summary>
    public class RoleDefinitionBindingCollection : ClientObjectCollection<RoleDefinition>
    {
        private readonly List<RoleDefinition> _definitions;

        public RoleDefinitionBindingCollection(ClientRuntimeContext context) : this(context, new List<RoleDefinition>())
        {
        }

        private RoleDefinitionBindingCollection(ClientRuntimeContext context, List<RoleDefinition> definitions)
            : base(context, state => definitions.Select(d => d.Resolve(state)).Where(d => d != null).ToList(),
                data => new RoleDefinition(context, state => data))
        {
            _definitions = definitions;
        }

        public void Add(RoleDefinition roleDefinition)
        {
            _definitions.Add(roleDefinition);
        }

        /// <summary>The ids of the role definitions; fails when one does not exist.</summary>
        internal List<int> Ids(SharePointState state)
        {
            return _definitions.Select(d => d.Require<RoleDefinitionData>(state).Id).ToList();
        }
    }

    public enum RoleType
    {
        None = 0,
        Guest = 1,
        Reader = 2,
        Contributor = 3,
        WebDesigner = 4,
        Administrator = 5,
        Editor = 6
    }

    public enum PermissionKind
    {
        EmptyMask = 0,
        ViewListItems = 1,
        AddListItems = 2,
        EditListItems = 3,
        DeleteListItems = 4,
        ApproveItems = 5,
        OpenItems = 6,
        ViewVersions = 7,
        DeleteVersions = 8,
        CancelCheckout = 9,
        ManagePersonalViews = 10,
        ManageLists = 12,
        ViewFormPages = 13,
        AnonymousSearchAccessList = 14,
        Open = 17,
        ViewPages = 18,
        AddAndCustomizePages = 19,
        ApplyThemeAndBorder = 20,
        ApplyStyleSheets = 21,
        ViewUsageData = 22,
        CreateSSCSite = 23,
        ManageSubwebs = 24,
        CreateGroups = 25,
        ManagePermissions = 26,
        BrowseDirectories = 27,
        BrowseUserInfo = 28,
        AddDelPrivateWebParts = 29,
        UpdatePersonalWebParts = 30,
        ManageWeb = 31,
        AnonymousSearchAccessWebLists = 32,
        UseClientIntegration = 37,
        UseRemoteAPIs = 38,
        ManageAlerts = 39,
        CreateAlerts = 40,
        EditMyUserInfo = 41,
        EnumeratePermissions = 63,
        FullMask = 65
    }
}
