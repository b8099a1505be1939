// Stand-in for SharePoint Online CSOM, kept in memory: the lists of a web (the state's "lists" of a web). Setting a
// property changes the client object only; Update saves the values set so far (at ExecuteQuery).
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class List : ClientObject
    {
        private readonly LocalChanges<ListData> _changes = new LocalChanges<ListData>();
        private Web _parentWeb;
        private Folder _rootFolder;
        private FieldCollection _fields;
        private ContentTypeCollection _contentTypes;
        private ViewCollection _views;
        private RoleAssignmentCollection _roleAssignments;

        internal List(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public Guid Id
        {
            get { return Get((ListData l) => l.Id); }
        }

        /// <summary>
        /// Title has only a getter in this stub, unlike CSOM, where a list's Title can be set and
        /// saved with Update.
        /// </summary>
        public string Title
        {
            get { return Get((ListData l) => l.Title); }
        }

        public bool Hidden
        {
            get { return Read(nameof(Hidden), l => l.Hidden); }
            set { _changes.Set(nameof(Hidden), l => l.Hidden = value); }
        }

        public bool ContentTypesEnabled
        {
            get { return Read(nameof(ContentTypesEnabled), l => l.ContentTypesEnabled); }
            set { _changes.Set(nameof(ContentTypesEnabled), l => l.ContentTypesEnabled = value); }
        }

        public bool EnableFolderCreation
        {
            get { return Read(nameof(EnableFolderCreation), l => l.EnableFolderCreation); }
            set { _changes.Set(nameof(EnableFolderCreation), l => l.EnableFolderCreation = value); }
        }

        public bool EnableMinorVersions
        {
            get { return Read(nameof(EnableMinorVersions), l => l.EnableMinorVersions); }
            set { _changes.Set(nameof(EnableMinorVersions), l => l.EnableMinorVersions = value); }
        }

        public bool HasUniqueRoleAssignments
        {
            get { return Get((SharePointState s, ListData l) => s.SecurableOf(l).HasUnique); }
        }

        public Web ParentWeb
        {
            get { return _parentWeb ?? (_parentWeb = new Web(Context, state => Resolve(state) is ListData list ? state.WebOfList(list) : null)); }
        }

        public Folder RootFolder
        {
            get { return _rootFolder ?? (_rootFolder = new Folder(Context, state => state.RootFolder(Resolve(state) as ListData))); }
        }

        /// <summary>The list's columns (not SharePointState.BuiltInFields).</summary>
        public FieldCollection Fields
        {
            get { return _fields ?? (_fields = new FieldCollection(Context, state => (Resolve(state) as ListData)?.Fields)); }
        }

        public ContentTypeCollection ContentTypes
        {
            get { return _contentTypes ?? (_contentTypes = new ContentTypeCollection(Context, state => (Resolve(state) as ListData)?.ContentTypes, Resolver)); }
        }

        public ViewCollection Views
        {
            get { return _views ?? (_views = new ViewCollection(Context, state => (Resolve(state) as ListData)?.Views)); }
        }

        public RoleAssignmentCollection RoleAssignments
        {
            get { return _roleAssignments ?? (_roleAssignments = new RoleAssignmentCollection(Context, state => Resolve(state) is ListData l ? state.SecurableOf(l) : null)); }
        }

        /// <summary>Gives the list its own role assignments (a copy of its web's when copyRoleAssignments).</summary>
        public void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes)
        {
            Context.Enqueue(state => state.BreakRoleInheritance(state.SecurableOf(Require<ListData>(state)), copyRoleAssignments, clearSubscopes));
        }

        /// <summary>A new item (a folder when creationInformation says so), made at its first Update.</summary>
        public Workflow.WorkflowAssociationCollection WorkflowAssociations
        {
            get { return new Workflow.WorkflowAssociationCollection(Context, state => Resolve(state) as ListData); }
        }

        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            return ListItem.New(Context, state => Resolve(state) as ListData, parameters);
        }

        /// <summary>The item with the id; a Load of it (or a method) fails the request when there is none.</summary>
        public ListItem GetItemById(int id)
        {
            ListItem item = new ListItem(Context, state => state.ItemById(Resolve(state) as ListData, id));
            return FailLoadWhenMissing(item, "System.ArgumentException", "Item does not exist. It may have been deleted by another user.");
        }

        /// <summary>
        /// This stub parses the id on the client with int.Parse, so an id that is not a whole
        /// number throws FormatException at this call. In CSOM the string is sent to the server
        /// with the request, and any failure comes back at ExecuteQuery.
        /// </summary>
        public ListItem GetItemById(string id)
        {
            return GetItemById(int.Parse(id));
        }

        public void Update()
        {
            List<Action<ListData>> writes = _changes.Writes();
            Context.Enqueue(state =>
            {
                ListData list = Require<ListData>(state);
                writes.ForEach(write => write(list));
                state.Changed = true;
            });
        }

        public void DeleteObject()
        {
            Context.Enqueue(state =>
            {
                ListData list = Require<ListData>(state);
                state.WebOfList(list).Lists.Remove(list);
                state.Changed = true;
            });
        }

        private T Read<T>(string property, Func<ListData, T> read)
        {
            return _changes.Read(property, read, Get);
        }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        private readonly Func<SharePointState, List<ListData>> _lists;

        /// <param name="lists">the web's lists, or null when the web does not exist</param>
        internal ListCollection(ClientRuntimeContext context, Func<SharePointState, List<ListData>> lists)
            : base(context, lists, data => new List(context, ByIdIn(lists, ((ListData)data).Id)))
        {
            _lists = lists;
        }

        /// <summary>The list with the title; the request fails when there is none.</summary>
        public List GetByTitle(string title)
        {
            return Find<ListData>(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase), "System.ArgumentException",
                "List '" + title + "' does not exist at site with URL '" + Context.Url.TrimEnd('/') + "'.");
        }

        /// <summary>The list with the id; the request fails when there is none.</summary>
        public List GetById(Guid id)
        {
            return Find<ListData>(l => l.Id == id, "System.ArgumentException",
                "List does not exist. The page you selected contains a list that does not exist. It may have been deleted by another user.");
        }

        /// <summary>
        /// Makes a list (at ExecuteQuery) with the template's columns, content types and view. Its url is the
        /// creation information's Url, else its title (under "Lists/" for a list that is not a library). The
        /// request fails when the web has a list with the title already.
        /// </summary>
        public List Add(ListCreationInformation parameters)
        {
            Guid id = Guid.NewGuid();
            string title = parameters.Title;
            int template = parameters.TemplateType;
            string url = parameters.Url;
            Context.Enqueue(state =>
            {
                List<ListData> lists = _lists(state);
                if (lists == null)
                {
                    throw new ServerException("The object does not exist.", "Microsoft.SharePoint.Client.ResourceNotFoundException");
                }
                if (string.IsNullOrEmpty(title) || lists.Any(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ServerException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.",
                        "Microsoft.SharePoint.SPException");
                }
                lists.Add(NewList(id, title, template, url));
                state.Changed = true;
            });
            return new List(Context, ByIdIn(_lists, id));
        }

        internal static ListData NewList(Guid id, string title, int template, string url)
        {
            bool library = IsLibrary(template);
            ListData list = new ListData
            {
                Id = id,
                Title = title,
                TemplateType = template,
                Url = (string.IsNullOrEmpty(url) ? (library ? title : "Lists/" + title) : url).Trim('/'),
                EnableFolderCreation = library,
                EnableVersioning = library
            };
            list.Fields.Add(new FieldData { Id = Guid.NewGuid(), InternalName = "Title", Title = "Title", Type = "Text" });
            list.ContentTypes.Add(new ContentTypeData { Id = (library ? "0x0101" : "0x01") + "00" + Guid.NewGuid().ToString("N").ToUpperInvariant(), Name = library ? "Document" : "Item" });
            list.ContentTypes.Add(new ContentTypeData { Id = "0x012000" + Guid.NewGuid().ToString("N").ToUpperInvariant(), Name = "Folder" });
            list.Views.Add(new ViewData
            {
                Id = Guid.NewGuid(),
                Title = library ? "All Documents" : "All Items",
                DefaultView = true,
                ViewFields = library ? new List<string> { "DocIcon", "LinkFilename", "Modified", "Editor" } : new List<string> { "LinkTitle" }
            });
            return list;
        }

        /// <summary>The lists SharePoint makes in a new site collection's root web: Documents, Site Pages and two galleries.</summary>
        internal static List<ListData> StandardLists()
        {
            ListData webParts = NewList(Guid.NewGuid(), "Web Part Gallery", (int)ListTemplateType.WebPartCatalog, "_catalogs/wp");
            webParts.Fields.Add(new FieldData { Id = Guid.NewGuid(), InternalName = "Group", Title = "Group", Type = "Choice" });
            webParts.Fields.Add(new FieldData { Id = Guid.NewGuid(), InternalName = "QuickAddGroups", Title = "Quick Add Groups", Type = "MultiChoice" });
            // The master page gallery keeps drafts, and holds the folders of the search display templates.
            ListData masterPages = NewList(Guid.NewGuid(), "Master Page Gallery", (int)ListTemplateType.MasterPageCatalog, "_catalogs/masterpage");
            masterPages.EnableMinorVersions = true;
            masterPages.Items.Add(new ListItemData { Id = 1, Type = FileSystemObjectType.Folder, Name = "Display Templates" });
            masterPages.Items.Add(new ListItemData { Id = 2, Type = FileSystemObjectType.Folder, Folder = "Display Templates", Name = "Search" });
            masterPages.LastItemId = 2;
            return new List<ListData>
            {
                NewList(Guid.NewGuid(), "Documents", (int)ListTemplateType.DocumentLibrary, "Shared Documents"),
                NewList(Guid.NewGuid(), "Site Pages", (int)ListTemplateType.WebPageLibrary, "SitePages"),
                webParts,
                masterPages
            };
        }

        /// <summary>Templates of document libraries and galleries (their items are files).</summary>
        internal static bool IsLibrary(int template)
        {
            return template == 101 || template == 109 || template == 110 || template == 111 || template == 113 || template == 114
                || template == 116 || template == 119 || template == 121 || template == 122 || template == 123 || template == 850 || template == 851;
        }

        internal static Func<SharePointState, object> ByIdIn(Func<SharePointState, List<ListData>> lists, Guid id)
        {
            return state => lists(state)?.Find(l => l.Id == id);
        }
    }

    public class ListCreationInformation
    {
        public string Title { get; set; }
        /// <summary>The web-relative url of the list's root folder.</summary>
        public string Url { get; set; }
        public int TemplateType { get; set; }
    }

    public enum ListTemplateType
    {
        InvalidType = -1,
        NoListTemplate = 0,
        GenericList = 100,
        DocumentLibrary = 101,
        Survey = 102,
        Links = 103,
        Announcements = 104,
        Contacts = 105,
        Events = 106,
        Tasks = 107,
        DiscussionBoard = 108,
        PictureLibrary = 109,
        DataSources = 110,
        WebTemplateCatalog = 111,
        UserInformation = 112,
        WebPartCatalog = 113,
        ListTemplateCatalog = 114,
        XMLForm = 115,
        MasterPageCatalog = 116,
        WebPageLibrary = 119,
        CustomGrid = 120,
        SolutionCatalog = 121,
        NoCodeWorkflows = 122,
        ThemeCatalog = 123,
        DesignCatalog = 124,
        AppDataCatalog = 125,
        GanttTasks = 150,
        HelpLibrary = 151,
        AccessRequest = 160,
        TasksWithTimelineAndHierarchy = 171,
        IssueTracking = 1100
    }
}
