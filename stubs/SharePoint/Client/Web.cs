// Stand-in for SharePoint Online CSOM, kept in memory: a web (site), its users, regional settings, active features
// and user custom actions. Site users belong to the web's site collection; EnsureUser and CurrentUser add the user to them when
// missing, as SharePoint does.
using System;
using System.Collections.Generic;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class Web : ClientObject
    {
        private FieldCollection _fields;
        private FieldCollection _availableFields;
        private User _currentUser;
        private FeatureCollection _features;
        private UserCustomActionCollection _userCustomActions;
        private RegionalSettings _regionalSettings;
        private ListCollection _lists;
        private Folder _rootFolder;
        private ContentTypeCollection _contentTypes;
        private ContentTypeCollection _availableContentTypes;
        private GroupCollection _siteGroups;
        private RoleDefinitionCollection _roleDefinitions;
        private RoleAssignmentCollection _roleAssignments;
        private PropertyValues _allProperties;
        private WebInformation _parentWeb;
        private WebCollection _webs;

        internal Web(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public Guid Id
        {
            get { return Get((WebData w) => w.Id); }
        }

        public string Title
        {
            get { return Get((WebData w) => w.Title); }
        }

        public uint Language
        {
            get { return Get((WebData w) => w.Language); }
        }

        public string ServerRelativeUrl
        {
            get { return Get((WebData w) => w.ServerRelativeUrl); }
        }

        public string Url
        {
            get { return Get((SharePointState s, WebData w) => s.WebUrl(w)); }
        }

        /// <summary>The web's regional settings (its time zone).</summary>
        public RegionalSettings RegionalSettings
        {
            get { return _regionalSettings ?? (_regionalSettings = new RegionalSettings(Context, Resolver)); }
        }

        public FieldCollection Fields
        {
            get { return _fields ?? (_fields = new FieldCollection(Context, state => (Resolve(state) as WebData)?.Fields)); }
        }

        /// <summary>The fields of the web and of the webs above it.</summary>
        public FieldCollection AvailableFields
        {
            get { return _availableFields ?? (_availableFields = new FieldCollection(Context, state => Resolve(state) is WebData w ? ContentTypeCollection.AvailableFields(state, w) : null)); }
        }

        /// <summary>The web scoped features that are active.</summary>
        public FeatureCollection Features
        {
            get { return _features ?? (_features = new FeatureCollection(Context, state => (Resolve(state) as WebData)?.Features)); }
        }

        public UserCustomActionCollection UserCustomActions
        {
            get
            {
                return _userCustomActions
                    ?? (_userCustomActions = new UserCustomActionCollection(Context, state => (Resolve(state) as WebData)?.UserCustomActions));
            }
        }

        public ListCollection Lists
        {
            get { return _lists ?? (_lists = new ListCollection(Context, state => (Resolve(state) as WebData)?.Lists)); }
        }

        public Folder RootFolder
        {
            get { return _rootFolder ?? (_rootFolder = new Folder(Context, state => Resolve(state) is WebData w ? state.FindFolder(state.SiteOfWeb(w), w.ServerRelativeUrl) : null)); }
        }

        public ContentTypeCollection ContentTypes
        {
            get { return _contentTypes ?? (_contentTypes = new ContentTypeCollection(Context, state => (Resolve(state) as WebData)?.ContentTypes, Resolver)); }
        }

        /// <summary>The content types of the web and of the webs above it.</summary>
        public ContentTypeCollection AvailableContentTypes
        {
            get
            {
                return _availableContentTypes ?? (_availableContentTypes = new ContentTypeCollection(Context,
                    state => Resolve(state) is WebData w ? ContentTypeCollection.Available(state, w) : null, Resolver));
            }
        }

        /// <summary>The groups of the site collection.</summary>
        public GroupCollection SiteGroups
        {
            get { return _siteGroups ?? (_siteGroups = new GroupCollection(Context, SiteOf)); }
        }

        /// <summary>The permission levels of the site collection.</summary>
        public RoleDefinitionCollection RoleDefinitions
        {
            get { return _roleDefinitions ?? (_roleDefinitions = new RoleDefinitionCollection(Context, SiteOf)); }
        }

        public RoleAssignmentCollection RoleAssignments
        {
            get { return _roleAssignments ?? (_roleAssignments = new RoleAssignmentCollection(Context, state => Resolve(state) is WebData w ? state.SecurableOf(w) : null)); }
        }

        /// <summary>Whether the web has its own role assignments (a root web always has).</summary>
        public bool HasUniqueRoleAssignments
        {
            get { return Get((SharePointState s, WebData w) => s.SecurableOf(w).HasUnique); }
        }

        /// <summary>The property bag; values set are saved by Update.</summary>
        public PropertyValues AllProperties
        {
            get { return _allProperties ?? (_allProperties = new PropertyValues(Context, state => (Resolve(state) as WebData)?.AllProperties)); }
        }

        /// <summary>The web above this one; ServerObjectIsNull is true for a root web.</summary>
        public WebInformation ParentWeb
        {
            get { return _parentWeb ?? (_parentWeb = new WebInformation(Context, state => Resolve(state) is WebData w ? state.ParentOf(w) : null)); }
        }

        /// <summary>Applies the theme of the color palette (and font scheme, background image) files; the request fails when the palette is missing.</summary>
        public void ApplyTheme(string colorPaletteUrl, string fontSchemeUrl, string backgroundImageUrl, bool shareGenerated)
        {
            Context.Enqueue(state =>
            {
                WebData web = Require<WebData>(state);
                if (state.FindFile(state.SiteOfWeb(web), SharePointState.ServerRelative(colorPaletteUrl)) == null)
                {
                    throw new ServerException("File Not Found.", "System.IO.FileNotFoundException");
                }
                web.ColorPaletteUrl = colorPaletteUrl;
                web.FontSchemeUrl = fontSchemeUrl;
                web.BackgroundImageUrl = backgroundImageUrl;
                state.Changed = true;
            });
        }

        /// <summary>Gives the web its own role assignments (a copy of its parent's when copyRoleAssignments).</summary>
        public void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes)
        {
            Context.Enqueue(state => state.BreakRoleInheritance(state.SecurableOf(Require<WebData>(state)), copyRoleAssignments, clearSubscopes));
        }

        /// <summary>Saves the property bag values set so far.</summary>
        public void Update()
        {
            List<KeyValuePair<string, object>> properties = _allProperties?.Changes() ?? new List<KeyValuePair<string, object>>();
            Context.Enqueue(state =>
            {
                Require<WebData>(state);
                if (properties.Count > 0)
                {
                    _allProperties.Save(state, properties);
                }
                state.Changed = true;
            });
        }

        /// <summary>The list whose root folder has the (absolute or server-relative) url; the request fails when there is none.</summary>
        /// <summary>The web's sub-webs.</summary>
        public WebCollection Webs
        {
            get { return _webs ?? (_webs = new WebCollection(Context, state => Resolve(state) as WebData)); }
        }

        public List GetList(string strUrl)
        {
            List list = new List(Context, state => Resolve(state) is WebData w
                ? w.Lists.Find(l => SharePointState.Below(SharePointState.ListUrl(w, l), SharePointState.ServerRelative(strUrl)) == "") : null);
            return FailWhenMissing(list, "System.IO.FileNotFoundException", "File Not Found.");
        }

        /// <summary>The gallery of the web with the template type (e.g. 113, the web part gallery); the request fails when there is none.</summary>
        public List GetCatalog(int typeCatalog)
        {
            List list = new List(Context, state => (Resolve(state) as WebData)?.Lists.Find(l => l.TemplateType == typeCatalog));
            return FailWhenMissing(list, "System.ArgumentException", "Specified argument was out of the range of valid values.");
        }

        /// <summary>
        /// A file of the site collection (a url without a leading slash is below this web, as SharePoint takes it); a
        /// Load of it (or a method) fails the request when there is none.
        /// </summary>
        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            if (!serverRelativeUrl.StartsWith("/") && !serverRelativeUrl.Contains("://"))
            {
                return new File(Context, state => Resolve(state) is WebData w
                    ? state.FindFile(state.SiteOfWeb(w), SharePointState.Combine(w.ServerRelativeUrl, serverRelativeUrl)) : null);
            }
            return FileCollection.ByUrl(Context, serverRelativeUrl);
        }

        /// <summary>A folder of the site collection; a Load of it (or a method) fails the request when there is none.</summary>
        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            return Folder.At(Context, serverRelativeUrl);
        }

        /// <summary>The request's caller as a user of this site collection.</summary>
        public User CurrentUser
        {
            get
            {
                return _currentUser ?? (_currentUser = new User(Context, state => state.EnsureSiteUser(SiteOf(state), Context.Caller?.LoginName)));
            }
        }

        /// <summary>Adds a tenant user (login name, upn or email) to the site collection's users when missing.</summary>
        public User EnsureUser(string logonName)
        {
            User user = new User(Context, state => state.FindSiteUser(SiteOf(state), logonName));
            Context.Enqueue(state =>
            {
                SiteData site = state.SiteOfWeb(Require<WebData>(state));
                if (string.IsNullOrEmpty(logonName) || state.EnsureSiteUser(site, logonName) == null)
                {
                    throw new ServerException("The specified user " + logonName + " could not be found.", "Microsoft.SharePoint.SPException");
                }
            });
            return user;
        }

        /// <summary>The root folder's welcome page, relative to it (e.g. "SitePages/Home.aspx").</summary>
        public string WelcomePage
        {
            get { return Get((WebData w) => w.WelcomePage); }
        }

        public User GetUserById(int userId)
        {
            User user = new User(Context, state => SiteOf(state)?.Users.Find(u => u.Id == userId));
            return FailWhenMissing(user, "System.ArgumentException", "User cannot be found.");
        }

        private SiteData SiteOf(SharePointState state)
        {
            WebData web = Resolve(state) as WebData;
            return web == null ? null : state.SiteOfWeb(web);
        }
    }
}
