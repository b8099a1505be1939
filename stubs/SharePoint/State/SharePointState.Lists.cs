// Stand-in for SharePoint Online (CSOM), kept in memory: the lists, items, folders, files, content types, groups,
// role definitions and role assignments of the tenant state, and how server-relative urls find them.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Stubs.SharePoint
{
    public partial class SharePointState
    {
        /// <summary>The item fields every list has, beside its own "fields".</summary>
        internal static readonly HashSet<string> BuiltInFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ID", "Title", "ContentTypeId", "ContentType", "Author", "Editor", "Created", "Modified", "FileLeafRef", "FileRef",
            "FileDirRef", "FSObjType", "UniqueId", "GUID", "_ModerationStatus", "_ModerationComments", "_UIVersionString"
        };

        private static bool NormalizeContent(WebData web)
        {
            bool filled = false;
            web.Lists = web.Lists ?? new List<ListData>();
            web.Folders = web.Folders ?? new List<string>();
            web.Files = web.Files ?? new List<ListItemData>();
            web.ContentTypes = web.ContentTypes ?? new List<ContentTypeData>();
            web.AllProperties = web.AllProperties ?? new Dictionary<string, string>();
            web.RoleAssignments = web.RoleAssignments ?? new List<RoleAssignmentData>();
            NormalizeItems(web.Files);
            foreach (ContentTypeData contentType in web.ContentTypes)
            {
                contentType.FieldLinks = contentType.FieldLinks ?? new List<FieldLinkData>();
            }
            foreach (ListData list in web.Lists)
            {
                filled |= FillId(list.Id, id => list.Id = id);
                list.Url = (list.Url ?? list.Title ?? "").Trim('/');
                list.Fields = list.Fields ?? new List<FieldData>();
                list.ContentTypes = list.ContentTypes ?? new List<ContentTypeData>();
                list.Views = list.Views ?? new List<ViewData>();
                list.Items = list.Items ?? new List<ListItemData>();
                list.RoleAssignments = list.RoleAssignments ?? new List<RoleAssignmentData>();
                list.UniqueContentTypeOrder = list.UniqueContentTypeOrder ?? new List<string>();
                foreach (FieldData field in list.Fields)
                {
                    filled |= FillId(field.Id, id => field.Id = id);
                }
                foreach (ContentTypeData contentType in list.ContentTypes)
                {
                    contentType.FieldLinks = contentType.FieldLinks ?? new List<FieldLinkData>();
                }
                foreach (ViewData view in list.Views)
                {
                    filled |= FillId(view.Id, id => view.Id = id);
                    view.ViewFields = view.ViewFields ?? new List<string>();
                }
                NormalizeItems(list.Items);
                list.LastItemId = Math.Max(list.LastItemId, list.Items.Select(i => i.Id).DefaultIfEmpty(0).Max());
            }
            return filled;
        }

        private static void NormalizeItems(List<ListItemData> items)
        {
            foreach (ListItemData item in items)
            {
                item.Folder = (item.Folder ?? "").Trim('/');
                item.Values = item.Values ?? new Dictionary<string, JToken>();
                item.RoleAssignments = item.RoleAssignments ?? new List<RoleAssignmentData>();
                if (item.File != null)
                {
                    item.File.Versions = item.File.Versions ?? new List<FileVersionData>();
                }
            }
        }

        private bool NormalizeSecurity(SiteData site)
        {
            bool filled = false;
            site.Groups = site.Groups ?? new List<GroupData>();
            if (site.RoleDefinitions == null || site.RoleDefinitions.Count == 0)
            {
                site.RoleDefinitions = new List<RoleDefinitionData>
                {
                    new RoleDefinitionData { Id = 1073741829, Name = "Full Control", RoleTypeKind = RoleType.Administrator, BasePermissions = { "FullMask" } },
                    new RoleDefinitionData { Id = 1073741828, Name = "Design", RoleTypeKind = RoleType.WebDesigner },
                    new RoleDefinitionData { Id = 1073741830, Name = "Edit", RoleTypeKind = RoleType.Editor },
                    new RoleDefinitionData { Id = 1073741827, Name = "Contribute", RoleTypeKind = RoleType.Contributor },
                    new RoleDefinitionData { Id = 1073741826, Name = "Read", RoleTypeKind = RoleType.Reader },
                    new RoleDefinitionData { Id = 1073741825, Name = "Limited Access", RoleTypeKind = RoleType.Guest }
                };
                filled = true;
            }
            foreach (RoleDefinitionData definition in site.RoleDefinitions)
            {
                definition.BasePermissions = definition.BasePermissions ?? new List<string>();
            }
            foreach (GroupData group in site.Groups)
            {
                group.Users = group.Users ?? new List<string>();
                if (group.Id == 0)
                {
                    group.Id = NextPrincipalId(site);
                    filled = true;
                }
            }
            return filled;
        }

        /// <summary>Users and groups of a site collection share one id sequence.</summary>
        internal static int NextPrincipalId(SiteData site)
        {
            return site.Users.Select(u => u.Id).Concat((site.Groups ?? new List<GroupData>()).Select(g => g.Id)).DefaultIfEmpty(0).Max() + 1;
        }

        #region Lists, folders and files

        private static bool EqualPath(string a, string b)
        {
            return string.Equals((a ?? "").Trim('/'), (b ?? "").Trim('/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A folder url and a name (or relative path) joined with one "/".</summary>
        internal static string Combine(string folder, string name)
        {
            name = (name ?? "").Trim('/');
            folder = (folder ?? "").TrimEnd('/');
            return name.Length == 0 ? (folder.Length == 0 ? "/" : folder) : folder + "/" + name;
        }

        /// <summary>The rest of url below baseUrl ("" when they are the same), or null when url is not under it.</summary>
        internal static string Below(string baseUrl, string url)
        {
            string root = (baseUrl ?? "").TrimEnd('/');
            string path = (url ?? "").TrimEnd('/');
            if (string.Equals(root, path, StringComparison.OrdinalIgnoreCase))
            {
                return "";
            }
            if (root.Length == 0 && !path.StartsWith("/"))
            {
                return path;
            }
            return path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase) ? path.Substring(root.Length + 1) : null;
        }

        /// <summary>A server-relative path for an absolute or server-relative url.</summary>
        internal static string ServerRelative(string url)
        {
            if (url != null && url.Contains("://"))
            {
                return PathOf(url);
            }
            string path = Uri.UnescapeDataString(url ?? "").TrimEnd('/');
            return path.StartsWith("/") ? path : "/" + path;
        }

        internal static string ListUrl(WebData web, ListData list)
        {
            return Combine(web.ServerRelativeUrl, list.Url);
        }

        internal WebData WebOfList(ListData list)
        {
            return Sites.SelectMany(s => AllWebs(s.RootWeb)).FirstOrDefault(w => w.Lists.Contains(list));
        }

        /// <summary>The deepest web of the site collection whose url holds the server-relative url.</summary>
        internal static WebData WebAt(SiteData site, string serverRelativeUrl)
        {
            return AllWebs(site?.RootWeb).Where(w => Below(w.ServerRelativeUrl, serverRelativeUrl) != null)
                .OrderByDescending(w => w.ServerRelativeUrl.Length).FirstOrDefault();
        }

        /// <summary>The list whose root folder holds the web-relative path, or null.</summary>
        internal static ListData ListAt(WebData web, string webRelativePath)
        {
            return web.Lists.Where(l => Below(l.Url, webRelativePath) != null).OrderByDescending(l => l.Url.Length).FirstOrDefault();
        }

        internal static string PathIn(ListItemData item)
        {
            return Combine(item.Folder, item.Name ?? item.Id + "_.000").TrimStart('/');
        }

        internal ItemEntry Entry(WebData web, ListData list, ListItemData item)
        {
            web = web ?? WebOfList(list);
            string root = list == null ? web.ServerRelativeUrl : ListUrl(web, list);
            return new ItemEntry { Web = web, List = list, Item = item, Url = Combine(root, PathIn(item)) };
        }

        internal ItemEntry ItemById(ListData list, int id)
        {
            ListItemData item = list?.Items.Find(i => i.Id == id);
            return item == null ? null : Entry(null, list, item);
        }

        /// <summary>The root folder of a list.</summary>
        internal ItemEntry RootFolder(ListData list)
        {
            WebData web = list == null ? null : WebOfList(list);
            return web == null ? null : new ItemEntry { Web = web, List = list, Url = ListUrl(web, list) };
        }

        /// <summary>A folder by its server-relative (or absolute) url: a web's root, a list's root or folder, a plain folder.</summary>
        internal ItemEntry FindFolder(SiteData site, string url)
        {
            string path = ServerRelative(url);
            WebData web = WebAt(site, path);
            if (web == null)
            {
                return null;
            }
            string rest = Below(web.ServerRelativeUrl, path);
            ListData list = ListAt(web, rest);
            if (list != null)
            {
                string inner = Below(list.Url, rest);
                if (inner.Length == 0)
                {
                    return new ItemEntry { Web = web, List = list, Url = ListUrl(web, list) };
                }
                ListItemData folder = list.Items.Find(i => i.Type == FileSystemObjectType.Folder && EqualPath(PathIn(i), inner));
                return folder == null ? null : Entry(web, list, folder);
            }
            bool exists = rest.Length == 0
                || web.Folders.Concat(web.Lists.Select(l => l.Url)).Concat(web.Files.Select(f => f.Folder)).Any(p => Below(rest, p) != null);
            return exists ? new ItemEntry { Web = web, Url = Combine(web.ServerRelativeUrl, rest) } : null;
        }

        /// <summary>A file by its server-relative (or absolute) url, in a list or in a plain folder of a web.</summary>
        internal ItemEntry FindFile(SiteData site, string url)
        {
            string path = ServerRelative(url);
            WebData web = WebAt(site, path);
            if (web == null)
            {
                return null;
            }
            string rest = Below(web.ServerRelativeUrl, path);
            ListData list = ListAt(web, rest);
            string inner = list == null ? rest : Below(list.Url, rest);
            ListItemData file = (list == null ? web.Files : list.Items).Find(i => i.File != null && EqualPath(PathIn(i), inner));
            return file == null ? null : Entry(web, list, file);
        }

        /// <summary>The folders directly in a folder (in a plain folder: further plain folders and list root folders).</summary>
        internal IEnumerable<ItemEntry> SubFolders(ItemEntry folder)
        {
            if (folder.List != null)
            {
                string inner = Below(ListUrl(folder.Web, folder.List), folder.Url);
                return folder.List.Items.Where(i => i.Type == FileSystemObjectType.Folder && EqualPath(i.Folder, inner))
                    .Select(i => Entry(folder.Web, folder.List, i)).ToList();
            }
            WebData web = folder.Web;
            string rest = Below(web.ServerRelativeUrl, folder.Url);
            IEnumerable<string> names = web.Folders.Concat(web.Lists.Select(l => l.Url)).Concat(web.Files.Select(f => f.Folder))
                .Select(p => Below(rest, p)).Where(p => !string.IsNullOrEmpty(p)).Select(p => p.Split('/')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase);
            return names.Select(n => FindFolder(SiteOfWeb(web), Combine(folder.Url, n))).ToList();
        }

        internal IEnumerable<ItemEntry> FilesIn(ItemEntry folder)
        {
            List<ListItemData> items = folder.List == null ? folder.Web.Files : folder.List.Items;
            string inner = Below(folder.List == null ? folder.Web.ServerRelativeUrl : ListUrl(folder.Web, folder.List), folder.Url);
            return items.Where(i => i.File != null && EqualPath(i.Folder, inner)).Select(i => Entry(folder.Web, folder.List, i)).ToList();
        }

        /// <summary>Adds an item (plain, file or folder) to a list, or a file to a web's plain folders (list null).</summary>
        internal ListItemData AddItem(WebData web, ListData list, string folder, string name, FileSystemObjectType type, SiteUserData author)
        {
            List<ListItemData> items = list == null ? web.Files : list.Items;
            int id = list == null ? items.Select(i => i.Id).DefaultIfEmpty(0).Max() + 1 : ++list.LastItemId;
            ListItemData item = new ListItemData { Id = id, Folder = (folder ?? "").Trim('/'), Name = name, Type = type };
            DateTime now = DateTime.UtcNow;
            item.Values["Created"] = now;
            item.Values["Modified"] = now;
            if (author != null)
            {
                item.Values["Author"] = UserValue(author);
                item.Values["Editor"] = UserValue(author);
            }
            if (list != null && list.ContentTypes.Count > 0)
            {
                string baseId = type == FileSystemObjectType.Folder ? "0x0120" : "0x01";
                ContentTypeData contentType = list.ContentTypes.FirstOrDefault(c => c.Id.StartsWith(baseId + "00", StringComparison.OrdinalIgnoreCase)
                    && (type == FileSystemObjectType.Folder || !c.Id.StartsWith("0x0120", StringComparison.OrdinalIgnoreCase)));
                item.Values["ContentTypeId"] = (contentType ?? list.ContentTypes[0]).Id;
            }
            items.Add(item);
            Changed = true;
            return item;
        }

        internal static JObject UserValue(SiteUserData user)
        {
            return new JObject { ["lookupId"] = user.Id, ["lookupValue"] = user.Title, ["email"] = user.Email };
        }

        #endregion

        #region Role assignments

        /// <summary>A web's (WebData), list's (ListData) or item's (ItemEntry) role assignments, its own and those in force.</summary>
        internal Securable SecurableOf(object owner)
        {
            WebData web = owner as WebData;
            ListData list = owner as ListData;
            ItemEntry entry = owner as ItemEntry;
            Securable securable = new Securable { Owner = owner };
            object parent;
            if (web != null)
            {
                securable.Site = SiteOfWeb(web);
                securable.HasUnique = web == securable.Site.RootWeb || web.HasUniqueRoleAssignments;
                securable.Own = web.RoleAssignments;
                parent = AllWebs(securable.Site.RootWeb).FirstOrDefault(w => w.Webs.Contains(web));
            }
            else if (list != null)
            {
                parent = WebOfList(list);
                securable.Site = SiteOfWeb((WebData)parent);
                securable.HasUnique = list.HasUniqueRoleAssignments;
                securable.Own = list.RoleAssignments;
            }
            else
            {
                securable.Site = SiteOfWeb(entry.Web);
                securable.HasUnique = entry.Item.HasUniqueRoleAssignments;
                securable.Own = entry.Item.RoleAssignments;
                ItemEntry folder = FindFolder(securable.Site, entry.Url.Substring(0, entry.Url.LastIndexOf('/')));
                parent = folder?.Item != null ? folder : (object)entry.List ?? entry.Web;
            }
            securable.Effective = securable.HasUnique ? securable.Own : SecurableOf(parent).Effective;
            return securable;
        }

        /// <summary>Gives the object its own role assignments (a copy of those in force, or none); clearSubscopes makes what is below it inherit.</summary>
        internal void BreakRoleInheritance(Securable securable, bool copyRoleAssignments, bool clearSubscopes)
        {
            if (!securable.HasUnique)
            {
                List<RoleAssignmentData> inherited = securable.Effective.Select(a => new RoleAssignmentData { PrincipalId = a.PrincipalId, RoleDefinitionIds = a.RoleDefinitionIds.ToList() }).ToList();
                SetUnique(securable.Owner, true);
                securable.Own.Clear();
                if (copyRoleAssignments)
                {
                    securable.Own.AddRange(inherited);
                }
            }
            if (clearSubscopes)
            {
                ItemEntry entry = securable.Owner as ItemEntry;
                IEnumerable<ListData> lists = securable.Owner is WebData web ? web.Lists : new[] { securable.Owner as ListData ?? entry.List };
                foreach (ListData list in lists)
                {
                    string path = entry == null ? null : PathIn(entry.Item);
                    foreach (ListItemData item in list.Items.Where(i => path == null || Below(path, i.Folder) != null))
                    {
                        item.HasUniqueRoleAssignments = false;
                        item.RoleAssignments.Clear();
                    }
                    if (entry == null && securable.Owner is WebData)
                    {
                        list.HasUniqueRoleAssignments = false;
                        list.RoleAssignments.Clear();
                    }
                }
            }
            Changed = true;
        }

        internal void ResetRoleInheritance(Securable securable)
        {
            SetUnique(securable.Owner, false);
            securable.Own.Clear();
            Changed = true;
        }

        private static void SetUnique(object owner, bool unique)
        {
            if (owner is WebData web)
            {
                web.HasUniqueRoleAssignments = unique;
            }
            else if (owner is ListData list)
            {
                list.HasUniqueRoleAssignments = unique;
            }
            else
            {
                ((ItemEntry)owner).Item.HasUniqueRoleAssignments = unique;
            }
        }

        #endregion
    }

    /// <summary>A web, list or item as a holder of role assignments.</summary>
    internal sealed class Securable
    {
        public object Owner { get; set; }
        public SiteData Site { get; set; }
        public bool HasUnique { get; set; }
        public List<RoleAssignmentData> Own { get; set; }
        /// <summary>The role assignments in force: its own, or its parent's when it inherits.</summary>
        public List<RoleAssignmentData> Effective { get; set; }
    }

    /// <summary>Where a folder, file or item is: its web, its list (null outside lists) and its item (null for a root or plain folder).</summary>
    internal sealed class ItemEntry
    {
        public WebData Web { get; set; }
        public ListData List { get; set; }
        public ListItemData Item { get; set; }
        /// <summary>The server-relative url of the folder or file (of a plain item: its folder's url + "/ID_.000").</summary>
        public string Url { get; set; }
    }

    public class ListData
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        /// <summary>The url of the list's root folder, relative to its web, e.g. "Lists/News" or "Shared Documents".</summary>
        public string Url { get; set; }
        /// <summary>The ListTemplateType, e.g. 100 (custom list), 101 (document library), 113 (web part gallery).</summary>
        public int TemplateType { get; set; } = 100;
        public bool Hidden { get; set; }
        public bool ContentTypesEnabled { get; set; }
        public bool EnableFolderCreation { get; set; }
        public bool EnableVersioning { get; set; }
        public bool EnableMinorVersions { get; set; }
        /// <summary>The list's columns, beside SharePointState.BuiltInFields.</summary>
        public List<FieldData> Fields { get; set; } = new List<FieldData>();
        public List<ContentTypeData> ContentTypes { get; set; } = new List<ContentTypeData>();
        /// <summary>The content type ids of the new-button order of the root folder (empty: the list's order).</summary>
        public List<string> UniqueContentTypeOrder { get; set; } = new List<string>();
        public List<ViewData> Views { get; set; } = new List<ViewData>();
        public List<ListItemData> Items { get; set; } = new List<ListItemData>();
        public List<WorkflowAssociationData> WorkflowAssociations { get; set; } = new List<WorkflowAssociationData>();
        /// <summary>The highest item id given so far (ids are not used again).</summary>
        public int LastItemId { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
        public List<RoleAssignmentData> RoleAssignments { get; set; } = new List<RoleAssignmentData>();
    }

    /// <summary>A list item; a folder or a file is an item too (a file has "file").</summary>
    public class ListItemData
    {
        public int Id { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public FileSystemObjectType Type { get; set; } = FileSystemObjectType.File;
        /// <summary>The folder holding the item, relative to the list's root folder ("" for the root, e.g. "12/14").</summary>
        public string Folder { get; set; } = "";
        /// <summary>The leaf name of a file or folder (a plain item's is "ID_.000").</summary>
        public string Name { get; set; }
        /// <summary>Field values by internal name: text, number, bool, date, content type id, user/lookup {lookupId, lookupValue, email}.</summary>
        public Dictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
        public FileData File { get; set; }
        public bool HasUniqueRoleAssignments { get; set; }
        public List<RoleAssignmentData> RoleAssignments { get; set; } = new List<RoleAssignmentData>();
    }

    public class FileData
    {
        /// <summary>The bytes of the current version (base64 in the file).</summary>
        public byte[] Content { get; set; }
        public int MajorVersion { get; set; } = 1;
        public int MinorVersion { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public CheckOutType CheckOutType { get; set; } = CheckOutType.None;
        /// <summary>The login name of the user who checked the file out.</summary>
        public string CheckedOutBy { get; set; }
        public DateTime TimeCreated { get; set; }
        public DateTime TimeLastModified { get; set; }
        /// <summary>The earlier versions, oldest first.</summary>
        public List<FileVersionData> Versions { get; set; } = new List<FileVersionData>();
        public List<WebPartData> WebParts { get; set; } = new List<WebPartData>();
    }

    public class FileVersionData
    {
        /// <summary>512 * major + minor, as SharePoint numbers versions.</summary>
        public int Id { get; set; }
        public string VersionLabel { get; set; }
        public DateTime Created { get; set; }
        public string CheckInComment { get; set; }
        public byte[] Content { get; set; }
    }

    public class ContentTypeData
    {
        /// <summary>The content type id, e.g. "0x0100A1..." (a list's copy: the site content type's id + "00" + a GUID).</summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public List<FieldLinkData> FieldLinks { get; set; } = new List<FieldLinkData>();
    }

    public class FieldLinkData
    {
        /// <summary>The id of the field the link points at.</summary>
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool Required { get; set; }
        public bool Hidden { get; set; }
    }

    public class ViewData
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public bool DefaultView { get; set; }
        public string Toolbar { get; set; }
        /// <summary>The internal names of the view's fields, in order.</summary>
        public List<string> ViewFields { get; set; } = new List<string>();
    }

    public class GroupData
    {
        /// <summary>Groups and users of a site collection share one id sequence.</summary>
        public int Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public bool OnlyAllowMembersViewMembership { get; set; } = true;
        /// <summary>The login names of the members.</summary>
        public List<string> Users { get; set; } = new List<string>();
    }

    public class RoleDefinitionData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        [JsonConverter(typeof(StringEnumConverter))]
        public RoleType RoleTypeKind { get; set; }
        /// <summary>The PermissionKind names the definition grants.</summary>
        public List<string> BasePermissions { get; set; } = new List<string>();
    }

    public class RoleAssignmentData
    {
        /// <summary>The id of a site user or a group.</summary>
        public int PrincipalId { get; set; }
        public List<int> RoleDefinitionIds { get; set; } = new List<int>();
    }
}
