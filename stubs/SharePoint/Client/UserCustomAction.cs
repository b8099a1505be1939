// Stand-in for SharePoint Online CSOM, kept in memory: the user custom actions of a site collection or a web
// (script links and the like, kept in the state's "userCustomActions" lists). Setting a property changes the
// client object only; Update saves the values set so far, DeleteObject removes the action (both at ExecuteQuery).
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class UserCustomAction : ClientObject
    {
        /// <summary>The values set on the client object, by property name, and how to write each to the data.</summary>
        private readonly UserCustomActionData _local = new UserCustomActionData();
        private readonly Dictionary<string, Action<UserCustomActionData>> _changes = new Dictionary<string, Action<UserCustomActionData>>();

        /// <summary>For an action made by UserCustomActionCollection.Add: the list it joins at its first Update.</summary>
        private Func<SharePointState, List<UserCustomActionData>> _createIn;
        private Guid _newId;

        internal UserCustomAction(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        internal void CreateIn(Func<SharePointState, List<UserCustomActionData>> list, Guid id)
        {
            _createIn = list;
            _newId = id;
        }

        public Guid Id
        {
            get { return _createIn != null ? _newId : Get((UserCustomActionData a) => a.Id); }
        }

        public string Name
        {
            get { return Read(nameof(Name), a => a.Name); }
            set { Set(nameof(Name), a => a.Name = value); }
        }

        public string Title
        {
            get { return Read(nameof(Title), a => a.Title); }
            set { Set(nameof(Title), a => a.Title = value); }
        }

        public string Description
        {
            get { return Read(nameof(Description), a => a.Description); }
            set { Set(nameof(Description), a => a.Description = value); }
        }

        /// <summary>Where the action shows, e.g. "ScriptLink" or "ClientSideExtension.ApplicationCustomizer".</summary>
        public string Location
        {
            get { return Read(nameof(Location), a => a.Location); }
            set { Set(nameof(Location), a => a.Location = value); }
        }

        public string ScriptBlock
        {
            get { return Read(nameof(ScriptBlock), a => a.ScriptBlock); }
            set { Set(nameof(ScriptBlock), a => a.ScriptBlock = value); }
        }

        public string ScriptSrc
        {
            get { return Read(nameof(ScriptSrc), a => a.ScriptSrc); }
            set { Set(nameof(ScriptSrc), a => a.ScriptSrc = value); }
        }

        public int Sequence
        {
            get { return Read(nameof(Sequence), a => a.Sequence); }
            set { Set(nameof(Sequence), a => a.Sequence = value); }
        }

        /// <summary>Whether the action belongs to a site collection or to a web.</summary>
        public UserCustomActionScope Scope
        {
            get
            {
                return Get((SharePointState s, UserCustomActionData a) =>
                    s.Sites.Any(site => site.UserCustomActions.Contains(a)) ? UserCustomActionScope.Site : UserCustomActionScope.Web);
            }
        }

        public string CommandUIExtension
        {
            get { return Read(nameof(CommandUIExtension), a => a.CommandUIExtension); }
            set { Set(nameof(CommandUIExtension), a => a.CommandUIExtension = value); }
        }

        public string Group
        {
            get { return Read(nameof(Group), a => a.Group); }
            set { Set(nameof(Group), a => a.Group = value); }
        }

        public string ImageUrl
        {
            get { return Read(nameof(ImageUrl), a => a.ImageUrl); }
            set { Set(nameof(ImageUrl), a => a.ImageUrl = value); }
        }

        public Guid ClientSideComponentId
        {
            get { return Read(nameof(ClientSideComponentId), a => a.ClientSideComponentId); }
            set { Set(nameof(ClientSideComponentId), a => a.ClientSideComponentId = value); }
        }

        public string ClientSideComponentProperties
        {
            get { return Read(nameof(ClientSideComponentProperties), a => a.ClientSideComponentProperties); }
            set { Set(nameof(ClientSideComponentProperties), a => a.ClientSideComponentProperties = value); }
        }

        public UserCustomActionRegistrationType RegistrationType
        {
            get { return Read(nameof(RegistrationType), a => a.RegistrationType); }
            set { Set(nameof(RegistrationType), a => a.RegistrationType = value); }
        }

        /// <summary>Saves the values set so far (a new action is added to its collection then).</summary>
        public void Update()
        {
            List<Action<UserCustomActionData>> changes = _changes.Values.ToList();
            Context.Enqueue(state =>
            {
                UserCustomActionData data = Resolve(state) as UserCustomActionData;
                if (data == null && _createIn != null)
                {
                    List<UserCustomActionData> list = _createIn(state);
                    if (list == null)
                    {
                        throw new ServerException("The object does not exist.", "Microsoft.SharePoint.Client.ResourceNotFoundException");
                    }
                    data = new UserCustomActionData { Id = _newId };
                    list.Add(data);
                    _createIn = null;
                }
                data = data ?? Require<UserCustomActionData>(state);
                foreach (Action<UserCustomActionData> change in changes)
                {
                    change(data);
                }
                state.Changed = true;
            });
        }

        /// <summary>Removes the action; the request fails when it does not exist (or was never saved).</summary>
        public void DeleteObject()
        {
            Context.Enqueue(state =>
            {
                UserCustomActionData data = Require<UserCustomActionData>(state);
                foreach (SiteData site in state.Sites)
                {
                    site.UserCustomActions.Remove(data);
                    foreach (WebData web in SharePointState.AllWebs(site.RootWeb))
                    {
                        web.UserCustomActions.Remove(data);
                    }
                }
                state.Changed = true;
            });
        }

        private T Read<T>(string property, Func<UserCustomActionData, T> read)
        {
            return _changes.ContainsKey(property) ? read(_local) : Get(read);
        }

        private void Set(string property, Action<UserCustomActionData> write)
        {
            write(_local);
            _changes[property] = write;
        }
    }

    public class UserCustomActionCollection : ClientObjectCollection<UserCustomAction>
    {
        private readonly Func<SharePointState, List<UserCustomActionData>> _actions;

        /// <param name="actions">the owner's list of custom actions, or null when the owner does not exist</param>
        internal UserCustomActionCollection(ClientRuntimeContext context, Func<SharePointState, List<UserCustomActionData>> actions)
            : base(context, actions, data => new UserCustomAction(context, ByIdIn(actions, ((UserCustomActionData)data).Id)))
        {
            _actions = actions;
        }

        /// <summary>A new action; it is saved by its Update.</summary>
        public UserCustomAction Add()
        {
            Guid id = Guid.NewGuid();
            UserCustomAction action = new UserCustomAction(Context, ByIdIn(_actions, id));
            action.CreateIn(_actions, id);
            return action;
        }

        /// <summary>The action with the id; once loaded, its ServerObjectIsNull is true when there is none.</summary>
        public UserCustomAction GetById(Guid id)
        {
            return new UserCustomAction(Context, ByIdIn(_actions, id));
        }

        private static Func<SharePointState, object> ByIdIn(Func<SharePointState, List<UserCustomActionData>> actions, Guid id)
        {
            return state => actions(state)?.Find(a => a.Id == id);
        }
    }

    public enum UserCustomActionScope
    {
        Unknown = 0,
        Site = 2,
        Web = 3,
        List = 4
    }

    public enum UserCustomActionRegistrationType
    {
        None,
        List,
        ContentType,
        ProgId,
        FileType
    }
}
