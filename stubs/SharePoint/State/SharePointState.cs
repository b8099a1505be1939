// Stand-in for SharePoint Online (CSOM), kept in memory: the tenant's data as plain classes, read from and
// written to the JSON file named by the app setting "SharePointStateFile" (see SharePointStore).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Stubs.SharePoint
{
    /// <summary>
    /// The whole in-memory SharePoint Online tenant. A test or a person seeds it by writing the JSON file; the
    /// stand-in saves it back after each ExecuteQuery that changed something. Property names are camelCase
    /// (reading ignores case); absent ids are filled in (new GUIDs) and absent lists are empty.
    ///
    /// Minimal example:
    /// {
    ///   "tenantId": "11111111-2222-3333-4444-555555555555",
    ///   "domains": [ "contoso.onmicrosoft.com" ],
    ///   "users": [
    ///     { "upn": "anna@contoso.com", "displayName": "Anna Berg", "email": "anna@contoso.com", "isTenantAdmin": false,
    ///       "pictureUrl": "https://contoso-my.sharepoint.com/User%20Photos/anna.jpg",
    ///       "properties": { "Title": "Editor", "Department": "News", "WorkPhone": "+45 1234" } }
    ///   ],
    ///   "sites": [
    ///     { "url": "https://contoso-admin.sharepoint.com/", "rootWeb": { "title": "SharePoint admin center" } },
    ///     { "url": "https://contoso.sharepoint.com/", "owner": "anna@contoso.com" },
    ///     { "url": "https://contoso.sharepoint.com/sites/intranet", "owner": "anna@contoso.com",
    ///       "storageMaximumLevel": 1000,
    ///       "users": [ { "id": 7, "loginName": "i:0#.f|membership|anna@contoso.com" } ],
    ///       "features": [ "f6924d36-2fa8-4f0b-b16d-06b7250180fa" ],
    ///       "userCustomActions": [ { "id": "...", "name": "Analytics", "location": "ScriptLink",
    ///                                "scriptSrc": "~sitecollection/Scripts/analytics.js", "sequence": 100 } ],
    ///       "rootWeb": { "title": "Intranet", "language": 1033, "timeZoneId": 3, "template": "STS#0",
    ///         "features": [ "..." ], "userCustomActions": [ ... ],
    ///         "fields": [ { "id": "...", "internalName": "MeldeviaTags", "title": "Tags",
    ///                       "type": "TaxonomyFieldTypeMulti", "termSetId": "..." } ],
    ///         "webs": [ { "title": "News", "serverRelativeUrl": "/sites/intranet/news", "language": 1030 } ] } }
    ///   ],
    ///   "termStore": { "id": "...", "name": "Taxonomy_abc", "defaultLanguage": 1033,
    ///     "groups": [ { "id": "...", "name": "Meldevia Global",
    ///       "termSets": [ { "id": "...", "name": "Tags",
    ///         "terms": [ { "id": "...", "name": "Sport", "customProperties": { "color": "red" },
    ///                      "terms": [ { "name": "Football", "isDeprecated": false, "isAvailableForTagging": true } ] } ] } ] } ] }
    /// }
    ///
    /// - users: the tenant's people and their user profiles. loginName defaults to "i:0#.f|membership|" + upn.
    ///   isTenantAdmin (default false): the user is a SharePoint/global admin and may use Tenant (the admin API);
    ///   app-only callers may always use it.
    /// - sites: site collections. A root web's serverRelativeUrl is the path of the site url; a sub-web names its own.
    ///   users are the site's users (User Information List): id and loginName, title/email default to the profile's.
    ///   owner: the primary site collection administrator (a tenant user's upn, or login name); it is added to the
    ///   site's users as a site admin. Site.Owner is that user; for a site without an owner, the first site admin
    ///   among its users, else its first user (a site with neither fails the request that reads Site.Owner).
    ///   storageMaximumLevel: the storage quota in MB (0: none set). A site whose host contains "-admin." is the
    ///   tenant admin site (Tenant works only there); the tenant's root site is the one on that host less "-admin".
    ///   Tenant.CreateSite adds a site here (url, owner, storageMaximumLevel, rootWeb title/language/timeZoneId/template, and the
    ///   lists SharePoint makes: Documents, Site Pages, the web part gallery "_catalogs/wp" with its columns Group and
    ///   QuickAddGroups, the master page gallery "_catalogs/masterpage").
    /// - webs: timeZoneId is the SharePoint time zone id of the web's regional settings (default 13, Pacific Time,
    ///   SharePoint's default); template is the web template it was made from ("STS#0"), absent for seeded webs.
    /// - features (on a site and on any web): the definition ids of the features active at that scope
    ///   (FeatureCollection.Add/Remove). userCustomActions (on a site and on any web): id, name, title, description,
    ///   location, scriptBlock, scriptSrc and sequence of each (UserCustomActionCollection.Add, Update, DeleteObject).
    /// - lists (on any web), e.g.
    ///     "lists": [ { "title": "Pages", "url": "Pages", "templateType": 850, "enableVersioning": true, "enableMinorVersions": true,
    ///       "fields": [ { "internalName": "W365_ManualValidTo", "title": "Valid to", "type": "DateTime" } ],
    ///       "contentTypes": [ { "id": "0x0101...00...", "name": "Page", "fieldLinks": [ { "id": "...", "name": "W365_ManualValidTo" } ] } ],
    ///       "views": [ { "title": "All Items", "defaultView": true, "viewFields": [ "LinkTitle" ] } ],
    ///       "items": [ { "id": 1, "type": "Folder", "name": "Channel1" },
    ///                  { "id": 2, "folder": "Channel1", "values": { "Title": "Hello", "W365_HidePageContact": true,
    ///                    "W365_ManualValidTo": "2030-01-01T00:00:00Z", "Author": { "lookupId": 7, "lookupValue": "Anna Berg", "email": "anna@contoso.com" } } },
    ///                  { "id": 3, "name": "Home.aspx", "values": { "Title": "Home" },
    ///                    "file": { "content": "PGh0bWw+", "majorVersion": 2, "minorVersion": 0, "checkOutType": "None",
    ///                              "versions": [ { "id": 512, "versionLabel": "1.0", "created": "2024-01-01T00:00:00Z" } ] } } ] } ]
    ///   url: the root folder's url relative to the web (default: the title; ListCollection.Add makes "Lists/" + title for a
    ///   list that is not a library). templateType: the ListTemplateType number (100 list, 101 library, 113 web part gallery,
    ///   116 master page gallery, 850 pages; Web.GetCatalog finds a gallery by it). fields: the list's columns; an item value
    ///   may name only these or the built-in ones (Title, ContentTypeId, Author, Editor, Created, Modified, FileLeafRef, ...).
    ///   items: plain items, folders ("type": "Folder", "name") and files (items with "file"; "name" is the file name); "folder" is
    ///   the path of the item's folder below the list's root ("" the root). values by internal name: text, number, bool, date,
    ///   a user or lookup as { lookupId, lookupValue, email } (FieldUserValue when it has email, else FieldLookupValue), arrays
    ///   of these. file.content: the bytes in base64; versions: the earlier versions (kept when the list has versioning);
    ///   checkOutType "Online" with checkedOutBy (a login name) when checked out. lastItemId: the last id given (filled in).
    ///   A list's root folder's content type order is "uniqueContentTypeOrder". Role assignments: see below.
    /// - folders (on any web): plain folders outside lists, by path relative to the web ("_catalogs/theme"); files: files
    ///   outside lists, as list items with "file" ("folder" relative to the web). The folders of a web's root folder are these,
    ///   and the first segments of its lists' urls. welcomePage: the root folder's welcome page. allProperties: the property bag.
    /// - contentTypes (on any web): site content types, id ("0x0100..."), name, description, group, fieldLinks (id and name of
    ///   the fields, required, hidden). A list's copy of a site content type has the id of it + "00" + a GUID.
    /// - groups (on a site): id (shared with the site's users), title, description, onlyAllowMembersViewMembership, users
    ///   (login names). roleDefinitions (on a site): id, name, description, roleTypeKind (Reader, Contributor, ...),
    ///   basePermissions (PermissionKind names); SharePoint's six are filled in when none are given.
    /// - hasUniqueRoleAssignments and roleAssignments (on a web, a list, an item): { principalId, roleDefinitionIds }; an
    ///   object without unique role assignments inherits its parent's.
    /// - termStore: the one term store (default site collection and keywords store). A term's path (PathOfTerm) is
    ///   made from its parents; a group with "siteCollectionId" is that site collection's group.
    /// - provisioning: a file's "webParts" (id, zoneId, zoneIndex, properties by name); a list's "workflowAssociations"
    ///   (id, name); a site's "imageRenditions" (id, name, width, height); a web's "globalNavigationSource" and
    ///   "currentNavigationSource" (StandardNavigationSource names), and its theme ("colorPaletteUrl", "fontSchemeUrl",
    ///   "backgroundImageUrl").
    /// - managedProperties: the tenant's own managed properties of search, by name, each the internal name of the column
    ///   whose values it holds (SharePointState.Pages.cs).
    /// </summary>
    public partial class SharePointState
    {
        public const string UserLoginPrefix = "i:0#.f|membership|";
        public const string AppLoginPrefix = "i:0i.t|ms.sp.ext|";
        /// <summary>SharePoint's default time zone of a new web: (UTC-08:00) Pacific Time (US and Canada).</summary>
        public const int DefaultTimeZoneId = 13;

        public Guid TenantId { get; set; }
        public List<string> Domains { get; set; } = new List<string>();
        public string MySiteHostUrl { get; set; }
        public List<TenantUserData> Users { get; set; } = new List<TenantUserData>();
        public List<SiteData> Sites { get; set; } = new List<SiteData>();
        public TermStoreData TermStore { get; set; } = new TermStoreData();
        /// <summary>The ids of the feature definitions installed in the farm (none listed: any feature can be activated).</summary>
        public List<Guid> FeatureDefinitions { get; set; } = new List<Guid>();
        /// <summary>Imported search configurations (XML) by owner: "SPSiteSubscription" for the tenant, else a site or web url.</summary>
        public Dictionary<string, string> SearchConfigurations { get; set; } = new Dictionary<string, string>();

        /// <summary>Set by every write; the store saves the file when it is set.</summary>
        [JsonIgnore]
        internal bool Changed { get; set; }

        /// <summary>Fills absent ids, lists and defaults. Returns true when something was filled in.</summary>
        internal bool Normalize()
        {
            bool filled = false;
            Domains = Domains ?? new List<string>();
            Users = Users ?? new List<TenantUserData>();
            Sites = Sites ?? new List<SiteData>();
            TermStore = TermStore ?? new TermStoreData();
            foreach (TenantUserData user in Users)
            {
                if (string.IsNullOrEmpty(user.LoginName) && !string.IsNullOrEmpty(user.Upn))
                {
                    user.LoginName = UserLoginPrefix + user.Upn;
                    filled = true;
                }
                if (string.IsNullOrEmpty(user.Upn) && !string.IsNullOrEmpty(user.LoginName))
                {
                    user.Upn = user.LoginName.Substring(user.LoginName.LastIndexOf('|') + 1);
                    filled = true;
                }
                user.Properties = user.Properties ?? new Dictionary<string, string>();
            }
            foreach (SiteData site in Sites)
            {
                filled |= FillId(site.Id, id => site.Id = id);
                site.Users = site.Users ?? new List<SiteUserData>();
                filled |= NormalizeFeaturesAndActions(site.Features, list => site.Features = list,
                    site.UserCustomActions, list => site.UserCustomActions = list);
                if (site.RootWeb == null)
                {
                    site.RootWeb = new WebData();
                    filled = true;
                }
                if (string.IsNullOrEmpty(site.RootWeb.ServerRelativeUrl))
                {
                    site.RootWeb.ServerRelativeUrl = PathOf(site.Url);
                    filled = true;
                }
                filled |= NormalizeSecurity(site);
                filled |= EnsureOwnerIsSiteAdmin(site);
                foreach (SiteUserData siteUser in site.Users)
                {
                    TenantUserData user = FindUser(siteUser.LoginName);
                    if (user != null && (siteUser.Title == null || siteUser.Email == null))
                    {
                        siteUser.Title = siteUser.Title ?? user.DisplayName;
                        siteUser.Email = siteUser.Email ?? user.Email;
                        filled = true;
                    }
                }
                foreach (WebData web in AllWebs(site.RootWeb))
                {
                    filled |= FillId(web.Id, id => web.Id = id);
                    web.Fields = web.Fields ?? new List<FieldData>();
                    web.Webs = web.Webs ?? new List<WebData>();
                    filled |= NormalizeFeaturesAndActions(web.Features, list => web.Features = list,
                        web.UserCustomActions, list => web.UserCustomActions = list);
                    if (web.Language == 0)
                    {
                        web.Language = 1033;
                        filled = true;
                    }
                    if (web.TimeZoneId == 0)
                    {
                        web.TimeZoneId = DefaultTimeZoneId;
                        filled = true;
                    }
                    foreach (FieldData field in web.Fields)
                    {
                        filled |= FillId(field.Id, id => field.Id = id);
                    }
                    filled |= NormalizeContent(web);
                }
            }
            TermStoreData store = TermStore;
            filled |= FillId(store.Id, id => store.Id = id);
            if (string.IsNullOrEmpty(store.Name))
            {
                store.Name = "Taxonomy_" + store.Id.ToString("N");
                filled = true;
            }
            if (store.DefaultLanguage == 0)
            {
                store.DefaultLanguage = 1033;
                filled = true;
            }
            store.Groups = store.Groups ?? new List<TermGroupData>();
            foreach (TermGroupData group in store.Groups)
            {
                filled |= FillId(group.Id, id => group.Id = id);
                group.TermSets = group.TermSets ?? new List<TermSetData>();
                foreach (TermSetData set in group.TermSets)
                {
                    filled |= FillId(set.Id, id => set.Id = id);
                    set.Terms = set.Terms ?? new List<TermData>();
                    foreach (TermEntry entry in AllTerms(set))
                    {
                        filled |= FillId(entry.Term.Id, id => entry.Term.Id = id);
                        entry.Term.Terms = entry.Term.Terms ?? new List<TermData>();
                        entry.Term.CustomProperties = entry.Term.CustomProperties ?? new Dictionary<string, string>();
                    }
                }
            }
            return filled;
        }

        private static bool NormalizeFeaturesAndActions(List<Guid> features, Action<List<Guid>> setFeatures,
            List<UserCustomActionData> actions, Action<List<UserCustomActionData>> setActions)
        {
            bool filled = false;
            if (features == null)
            {
                setFeatures(new List<Guid>());
            }
            if (actions == null)
            {
                setActions(new List<UserCustomActionData>());
                return false;
            }
            foreach (UserCustomActionData action in actions)
            {
                filled |= FillId(action.Id, id => action.Id = id);
            }
            return filled;
        }

        private static bool FillId(Guid id, Action<Guid> set)
        {
            if (id != Guid.Empty)
            {
                return false;
            }
            set(Guid.NewGuid());
            return true;
        }

        #region Sites and webs

        internal static string PathOf(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return "/";
            }
            string path = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
            return path.Length == 0 ? "/" : path;
        }

        private static bool SamePath(string a, string b)
        {
            return string.Equals((a ?? "").TrimEnd('/'), (b ?? "").TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The site collection that holds the url (longest matching path on the same host), or null.</summary>
        internal SiteData FindSite(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return null;
            }
            string path = PathOf(url).TrimEnd('/');
            return Sites
                .Where(s => Uri.TryCreate(s.Url, UriKind.Absolute, out Uri siteUri)
                    && string.Equals(siteUri.Authority, uri.Authority, StringComparison.OrdinalIgnoreCase))
                .Select(s => new { Site = s, Path = PathOf(s.Url).TrimEnd('/') })
                .Where(s => s.Path.Length == 0 || SamePath(s.Path, path) || path.StartsWith(s.Path + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.Path.Length)
                .Select(s => s.Site)
                .FirstOrDefault();
        }

        /// <summary>The web whose url is exactly the given url, or null.</summary>
        internal WebData FindWeb(string url)
        {
            SiteData site = FindSite(url);
            if (site == null)
            {
                return null;
            }
            string path = PathOf(url);
            return AllWebs(site.RootWeb).FirstOrDefault(w => SamePath(w.ServerRelativeUrl, path));
        }

        internal static IEnumerable<WebData> AllWebs(WebData web)
        {
            if (web == null)
            {
                yield break;
            }
            yield return web;
            foreach (WebData child in web.Webs ?? new List<WebData>())
            {
                foreach (WebData descendant in AllWebs(child))
                {
                    yield return descendant;
                }
            }
        }

        internal SiteData SiteOfWeb(WebData web)
        {
            return Sites.FirstOrDefault(s => AllWebs(s.RootWeb).Contains(web));
        }

        internal string WebUrl(WebData web)
        {
            Uri siteUri = new Uri(SiteOfWeb(web).Url);
            string path = web.ServerRelativeUrl == "/" ? "" : web.ServerRelativeUrl;
            return siteUri.Scheme + "://" + siteUri.Authority + path;
        }

        #endregion

        #region Users

        /// <summary>A tenant user by login name, upn or email (a claims prefix is ignored), or null.</summary>
        internal TenantUserData FindUser(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string bare = name.Substring(name.LastIndexOf('|') + 1);
            return Users.FirstOrDefault(u => Same(u.LoginName, name))
                ?? Users.FirstOrDefault(u => Same(u.Upn, bare) || Same(u.Email, bare));
        }

        internal SiteUserData FindSiteUser(SiteData site, string name)
        {
            if (site == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            string login = FindUser(name)?.LoginName ?? name;
            return site.Users.FirstOrDefault(u => Same(u.LoginName, login));
        }

        /// <summary>
        /// The site user for a tenant user (login name, upn or email) or an app principal login, added to the
        /// site's users when missing. Null when no such user exists.
        /// </summary>
        internal SiteUserData EnsureSiteUser(SiteData site, string name)
        {
            SiteUserData siteUser = FindSiteUser(site, name);
            if (siteUser != null || site == null || string.IsNullOrEmpty(name))
            {
                return siteUser;
            }
            TenantUserData user = FindUser(name);
            if (user != null)
            {
                siteUser = new SiteUserData { LoginName = user.LoginName, Title = user.DisplayName, Email = user.Email };
            }
            else if (name.StartsWith(AppLoginPrefix, StringComparison.OrdinalIgnoreCase))
            {
                siteUser = new SiteUserData { LoginName = name, Title = "SharePoint App", Email = "" };
            }
            else
            {
                return null;
            }
            siteUser.Id = NextPrincipalId(site);
            site.Users.Add(siteUser);
            Changed = true;
            return siteUser;
        }

        /// <summary>Makes a site's owner (when it is a tenant user) one of its users and a site admin.</summary>
        private bool EnsureOwnerIsSiteAdmin(SiteData site)
        {
            if (string.IsNullOrEmpty(site.Owner) || FindUser(site.Owner) == null)
            {
                return false;
            }
            bool changed = Changed;
            SiteUserData owner = EnsureSiteUser(site, site.Owner);
            bool filled = Changed && !changed;
            if (!owner.IsSiteAdmin)
            {
                owner.IsSiteAdmin = true;
                filled = true;
            }
            return filled;
        }

        /// <summary>
        /// The site collection's owner as a site user: its "owner" (added to its users when missing), else its
        /// first site admin, else its first user. Throws a ServerException when it has none of these.
        /// </summary>
        internal SiteUserData SiteOwner(SiteData site)
        {
            if (!string.IsNullOrEmpty(site.Owner))
            {
                SiteUserData owner = FindSiteUser(site, site.Owner) ?? EnsureSiteUser(site, site.Owner);
                if (owner == null)
                {
                    throw new Microsoft.SharePoint.Client.ServerException("The owner '" + site.Owner + "' of the site collection "
                        + site.Url + " is not a user of the tenant (stand-in state: add it to \"users\").", "Microsoft.SharePoint.SPException");
                }
                return owner;
            }
            SiteUserData first = site.Users.FirstOrDefault(u => u.IsSiteAdmin) ?? site.Users.OrderBy(u => u.Id).FirstOrDefault();
            if (first == null)
            {
                throw new Microsoft.SharePoint.Client.ServerException("The site collection " + site.Url + " has no owner "
                    + "(stand-in state: give the site an \"owner\" or at least one of \"users\").", "Microsoft.SharePoint.SPException");
            }
            return first;
        }

        internal string MySiteHost()
        {
            if (!string.IsNullOrEmpty(MySiteHostUrl))
            {
                return MySiteHostUrl.TrimEnd('/');
            }
            Uri uri;
            if (Sites.Count == 0 || !Uri.TryCreate(Sites[0].Url, UriKind.Absolute, out uri))
            {
                return "";
            }
            string[] labels = uri.Host.Split('.');
            if (labels.Length > 2)
            {
                labels[0] = labels[0] + "-my";
            }
            return uri.Scheme + "://" + string.Join(".", labels);
        }

        private static bool Same(string a, string b)
        {
            return !string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Terms

        internal IEnumerable<TermSetData> AllTermSets()
        {
            return TermStore.Groups.SelectMany(g => g.TermSets);
        }

        /// <summary>Every term of a term set, parents before children, with its path ("Parent;Child").</summary>
        internal static IEnumerable<TermEntry> AllTerms(TermSetData set)
        {
            return AllTerms(set.Terms, null);
        }

        private static IEnumerable<TermEntry> AllTerms(List<TermData> terms, string parentPath)
        {
            foreach (TermData term in terms ?? new List<TermData>())
            {
                string path = parentPath == null ? term.Name : parentPath + ";" + term.Name;
                yield return new TermEntry { Term = term, Path = path };
                foreach (TermEntry child in AllTerms(term.Terms, path))
                {
                    yield return child;
                }
            }
        }

        internal TermEntry FindTerm(Guid id)
        {
            return AllTermSets().SelectMany(AllTerms).FirstOrDefault(e => e.Term.Id == id);
        }

        internal sealed class TermEntry
        {
            public TermData Term { get; set; }
            public string Path { get; set; }
        }

        #endregion
    }

    public class TenantUserData
    {
        public string LoginName { get; set; }
        public string Upn { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string PictureUrl { get; set; }
        /// <summary>A SharePoint (or global) admin: may use the Tenant admin API.</summary>
        public bool IsTenantAdmin { get; set; }
        /// <summary>Other user profile properties by name (Title, Department, WorkPhone, ...).</summary>
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    public class SiteData
    {
        public Guid Id { get; set; }
        public string Url { get; set; }
        /// <summary>The primary site collection administrator: a tenant user's upn (or login name).</summary>
        public string Owner { get; set; }
        /// <summary>The storage quota in MB (0: none set).</summary>
        public long StorageMaximumLevel { get; set; }
        public WebData RootWeb { get; set; }
        public List<SiteUserData> Users { get; set; } = new List<SiteUserData>();
        /// <summary>The definition ids of the site collection scoped features that are active.</summary>
        public List<Guid> Features { get; set; } = new List<Guid>();
        public List<UserCustomActionData> UserCustomActions { get; set; } = new List<UserCustomActionData>();
        /// <summary>Custom scripts are blocked on the site (a "no script" site): the tenant setting DenyAddAndCustomizePages.</summary>
        public bool DenyAddAndCustomizePages { get; set; }
        public List<GroupData> Groups { get; set; } = new List<GroupData>();
        /// <summary>The permission levels (the six of SharePoint when none are given).</summary>
        public List<RoleDefinitionData> RoleDefinitions { get; set; } = new List<RoleDefinitionData>();
        public List<Microsoft.SharePoint.Client.Publishing.ImageRendition> ImageRenditions { get; set; } = new List<Microsoft.SharePoint.Client.Publishing.ImageRendition>();
    }

    public class SiteUserData
    {
        public int Id { get; set; }
        public string LoginName { get; set; }
        public string Title { get; set; }
        public string Email { get; set; }
        public bool IsSiteAdmin { get; set; }
    }

    public class WebData
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public uint Language { get; set; } = 1033;
        /// <summary>The SharePoint time zone id of the web's regional settings (13, Pacific Time, by default).</summary>
        public int TimeZoneId { get; set; } = SharePointState.DefaultTimeZoneId;
        /// <summary>The web template the web was made from, e.g. "STS#0" (absent for seeded webs).</summary>
        public string Template { get; set; }
        public string ServerRelativeUrl { get; set; }
        public List<FieldData> Fields { get; set; } = new List<FieldData>();
        public List<WebData> Webs { get; set; } = new List<WebData>();
        /// <summary>The definition ids of the web scoped features that are active.</summary>
        public List<Guid> Features { get; set; } = new List<Guid>();
        public List<UserCustomActionData> UserCustomActions { get; set; } = new List<UserCustomActionData>();
        public List<ListData> Lists { get; set; } = new List<ListData>();
        /// <summary>Folders outside lists, by path relative to the web (e.g. "_catalogs/theme").</summary>
        public List<string> Folders { get; set; } = new List<string>();
        /// <summary>Files outside lists ("folder" relative to the web).</summary>
        public List<ListItemData> Files { get; set; } = new List<ListItemData>();
        public List<ContentTypeData> ContentTypes { get; set; } = new List<ContentTypeData>();
        /// <summary>The property bag.</summary>
        public Dictionary<string, string> AllProperties { get; set; } = new Dictionary<string, string>();
        /// <summary>The welcome page of the root folder, relative to it (e.g. "SitePages/Home.aspx").</summary>
        public string WelcomePage { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
        public List<RoleAssignmentData> RoleAssignments { get; set; } = new List<RoleAssignmentData>();
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Microsoft.SharePoint.Client.Publishing.Navigation.StandardNavigationSource? GlobalNavigationSource { get; set; }
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Microsoft.SharePoint.Client.Publishing.Navigation.StandardNavigationSource? CurrentNavigationSource { get; set; }
        /// <summary>The theme applied (Web.ApplyTheme): the server-relative urls of its color palette, font scheme and background image.</summary>
        public string ColorPaletteUrl { get; set; }
        public string FontSchemeUrl { get; set; }
        public string BackgroundImageUrl { get; set; }
    }

    public class UserCustomActionData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>Where the action shows, e.g. "ScriptLink".</summary>
        public string Location { get; set; }
        public string ScriptBlock { get; set; }
        public string ScriptSrc { get; set; }
        public int Sequence { get; set; }
        public string CommandUIExtension { get; set; }
        public string Group { get; set; }
        public string ImageUrl { get; set; }
        public Guid ClientSideComponentId { get; set; }
        public string ClientSideComponentProperties { get; set; }
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Microsoft.SharePoint.Client.UserCustomActionRegistrationType RegistrationType { get; set; }
    }

    public class FieldData
    {
        public Guid Id { get; set; }
        public string InternalName { get; set; }
        public string Title { get; set; }
        /// <summary>The field type name, e.g. "Text", "TaxonomyFieldType", "TaxonomyFieldTypeMulti".</summary>
        public string Type { get; set; }
        public Guid? TermSetId { get; set; }
        public Guid? SspId { get; set; }

        internal bool IsTaxonomy
        {
            get { return Type != null && Type.StartsWith("TaxonomyFieldType", StringComparison.OrdinalIgnoreCase); }
        }
    }

    public class TermStoreData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int DefaultLanguage { get; set; } = 1033;
        public List<TermGroupData> Groups { get; set; } = new List<TermGroupData>();
    }

    public class TermGroupData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>Set for a site collection's own group (TermStore.GetSiteCollectionGroup).</summary>
        public Guid? SiteCollectionId { get; set; }
        public List<TermSetData> TermSets { get; set; } = new List<TermSetData>();
    }

    public class TermSetData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<TermData> Terms { get; set; } = new List<TermData>();
    }

    public class TermData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsDeprecated { get; set; }
        public bool IsAvailableForTagging { get; set; } = true;
        public Dictionary<string, string> CustomProperties { get; set; } = new Dictionary<string, string>();
        public List<TermData> Terms { get; set; } = new List<TermData>();
    }
}
