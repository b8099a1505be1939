// Stand-in for SharePoint Online CSOM, kept in memory: the SharePoint groups of a site collection (the state's
// "groups" of a site). A property set on a group is saved by Update.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class Group : Principal
    {
        private readonly LocalChanges<GroupData> _changes = new LocalChanges<GroupData>();
        private UserCollection _users;

        internal Group(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public bool OnlyAllowMembersViewMembership
        {
            get { return _changes.Read(nameof(OnlyAllowMembersViewMembership), g => g.OnlyAllowMembersViewMembership, Get); }
            set { _changes.Set(nameof(OnlyAllowMembersViewMembership), g => g.OnlyAllowMembersViewMembership = value); }
        }

        /// <summary>The members: users of the group's site collection.</summary>
        public UserCollection Users
        {
            get
            {
                return _users ?? (_users = new UserCollection(Context, state =>
                {
                    GroupData group = Resolve(state) as GroupData;
                    SiteData site = group == null ? null : state.Sites.FirstOrDefault(s => s.Groups.Contains(group));
                    return site == null ? null : group.Users.Select(login => state.FindSiteUser(site, login)).Where(u => u != null).ToList();
                }));
            }
        }

        public void Update()
        {
            List<Action<GroupData>> writes = _changes.Writes();
            Context.Enqueue(state =>
            {
                GroupData group = Require<GroupData>(state);
                writes.ForEach(write => write(group));
                state.Changed = true;
            });
        }
    }

    public class GroupCollection : ClientObjectCollection<Group>
    {
        private readonly Func<SharePointState, SiteData> _site;

        internal GroupCollection(ClientRuntimeContext context, Func<SharePointState, SiteData> site)
            : base(context, state => site(state)?.Groups, data => new Group(context, state => site(state)?.Groups.Find(g => g.Id == ((GroupData)data).Id)))
        {
            _site = site;
        }

        /// <summary>The group with the name; the request fails when there is none.</summary>
        public Group GetByName(string name)
        {
            return Find<GroupData>(g => string.Equals(g.Title, name, StringComparison.OrdinalIgnoreCase), "Microsoft.SharePoint.SPException", "Group cannot be found.");
        }

        /// <summary>Makes a group; the request fails when the name is taken by a group or a user.</summary>
        public Group Add(GroupCreationInformation parameters)
        {
            string title = parameters.Title;
            string description = parameters.Description;
            Context.Enqueue(state =>
            {
                SiteData site = _site(state);
                if (site == null)
                {
                    throw new ServerException("The object does not exist.", "Microsoft.SharePoint.Client.ResourceNotFoundException");
                }
                if (string.IsNullOrEmpty(title) || site.Groups.Any(g => string.Equals(g.Title, title, StringComparison.OrdinalIgnoreCase))
                    || site.Users.Any(u => string.Equals(u.LoginName, title, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ServerException("The specified name is already in use.", "Microsoft.SharePoint.SPException");
                }
                site.Groups.Add(new GroupData { Id = SharePointState.NextPrincipalId(site), Title = title, Description = description });
                state.Changed = true;
            });
            return new Group(Context, state => _site(state)?.Groups.Find(g => string.Equals(g.Title, title, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class GroupCreationInformation
    {
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
