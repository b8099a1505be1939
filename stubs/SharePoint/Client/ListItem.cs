// Stand-in for SharePoint Online CSOM, kept in memory: a list item (a plain item, a folder or a file's item), its
// field values by internal name, and the lookup and user values. Values set by the indexer stay on the client until
// Update; Update fails the request for a column the list does not have, as SharePoint does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class ListItem : ClientObject
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>For an item made by List.AddItem: how it is made at its first Update, and the id it got then.</summary>
        private Func<SharePointState, ListData> _createIn;
        private ListItemCreationInformation _creation;
        private NewItemId _newId;
        private List _parentList;
        private Folder _folder;
        private File _file;
        private RoleAssignmentCollection _roleAssignments;

        internal ListItem(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        internal static ListItem New(ClientRuntimeContext context, Func<SharePointState, ListData> list, ListItemCreationInformation parameters)
        {
            NewItemId id = new NewItemId();
            ListItem item = new ListItem(context, state => id.Value == 0 ? null : state.ItemById(list(state), id.Value));
            item._createIn = list;
            item._creation = parameters ?? new ListItemCreationInformation();
            item._newId = id;
            return item;
        }

        public int Id
        {
            get { return _newId != null && _newId.Value != 0 ? _newId.Value : Get((ItemEntry e) => e.Item.Id); }
        }

        /// <summary>A field value by internal name (null when the item has none): the value set on the client, else the stored one.</summary>
        public object this[string fieldName]
        {
            get
            {
                object value;
                if (_values.TryGetValue(fieldName, out value))
                {
                    return value;
                }
                return Get((SharePointState state, ItemEntry e) => FieldValues.Read(state, e, fieldName));
            }
            set { _values[fieldName] = value; }
        }

        public List ParentList
        {
            get { return _parentList ?? (_parentList = new List(Context, state => (Resolve(state) as ItemEntry)?.List)); }
        }

        /// <summary>The folder, when the item is one.</summary>
        public Folder Folder
        {
            get
            {
                return _folder ?? (_folder = new Folder(Context, state =>
                    Resolve(state) is ItemEntry e && e.Item.Type == FileSystemObjectType.Folder ? e : null));
            }
        }

        /// <summary>The file, when the item is one.</summary>
        public File File
        {
            get { return _file ?? (_file = new File(Context, state => Resolve(state) is ItemEntry e && e.Item.File != null ? e : null)); }
        }

        public bool HasUniqueRoleAssignments
        {
            get { return Get((SharePointState s, ItemEntry e) => s.SecurableOf(e).HasUnique); }
        }

        public RoleAssignmentCollection RoleAssignments
        {
            get { return _roleAssignments ?? (_roleAssignments = new RoleAssignmentCollection(Context, state => Resolve(state) is ItemEntry e ? state.SecurableOf(e) : null)); }
        }

        /// <summary>Gives the item its own role assignments (a copy of its parent's when copyRoleAssignments).</summary>
        public void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes)
        {
            Context.Enqueue(state => state.BreakRoleInheritance(state.SecurableOf(Require<ItemEntry>(state)), copyRoleAssignments, clearSubscopes));
        }

        /// <summary>Makes the item inherit its parent's role assignments again.</summary>
        public void ResetRoleInheritance()
        {
            Context.Enqueue(state => state.ResetRoleInheritance(state.SecurableOf(Require<ItemEntry>(state))));
        }

        /// <summary>
        /// Saves the values set so far (a new item is made first). The request fails when a value names a column
        /// the list lacks. Modified and Editor follow the caller unless set.
        /// </summary>
        public void Update()
        {
            List<KeyValuePair<string, object>> values = _values.ToList();
            Context.Enqueue(state =>
            {
                ItemEntry entry = Resolve(state) as ItemEntry ?? Create(state);
                if (entry.List == null)
                {
                    throw new ServerException("The object does not exist.", "Microsoft.SharePoint.Client.ResourceNotFoundException");
                }
                foreach (KeyValuePair<string, object> value in values)
                {
                    if (!SharePointState.BuiltInFields.Contains(value.Key)
                        && !entry.List.Fields.Any(f => string.Equals(f.InternalName, value.Key, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new ServerException("Column '" + value.Key + "' does not exist. It may have been deleted by another user.", "System.ArgumentException");
                    }
                }
                SiteUserData caller = state.EnsureSiteUser(state.SiteOfWeb(entry.Web), Context.Caller?.LoginName);
                entry.Item.Values["Modified"] = DateTime.UtcNow;
                if (caller != null)
                {
                    entry.Item.Values["Editor"] = SharePointState.UserValue(caller);
                }
                foreach (KeyValuePair<string, object> value in values)
                {
                    entry.Item.Values[value.Key] = FieldValues.Write(state, value.Value);
                }
                state.Changed = true;
            });
        }

        /// <summary>Removes the item (a folder with everything in it).</summary>
        public void DeleteObject()
        {
            Context.Enqueue(state =>
            {
                ItemEntry entry = Require<ItemEntry>(state);
                List<ListItemData> items = entry.List == null ? entry.Web.Files : entry.List.Items;
                string path = SharePointState.PathIn(entry.Item);
                items.RemoveAll(i => i == entry.Item || SharePointState.Below(path, i.Folder) != null);
                state.Changed = true;
            });
        }

        private ItemEntry Create(SharePointState state)
        {
            ListData list = _createIn?.Invoke(state);
            if (list == null)
            {
                Require<ItemEntry>(state);
            }
            WebData web = state.WebOfList(list);
            string listUrl = SharePointState.ListUrl(web, list);
            string folder = string.IsNullOrEmpty(_creation.FolderUrl) ? "" : SharePointState.Below(listUrl, SharePointState.ServerRelative(_creation.FolderUrl));
            if (folder == null || state.FindFolder(state.SiteOfWeb(web), SharePointState.Combine(listUrl, folder)) == null)
            {
                throw new ServerException("The folder " + _creation.FolderUrl + " does not exist in the list.", "System.IO.DirectoryNotFoundException");
            }
            bool isFolder = _creation.UnderlyingObjectType == FileSystemObjectType.Folder;
            string name = isFolder ? _creation.LeafName : null;
            if (isFolder && (string.IsNullOrEmpty(name) || state.FindFolder(state.SiteOfWeb(web), SharePointState.Combine(SharePointState.Combine(listUrl, folder), name)) != null))
            {
                throw new ServerException("A file or folder with the name " + SharePointState.Combine(SharePointState.Combine(listUrl, folder), name)
                    + " already exists.", "Microsoft.SharePoint.SPException");
            }
            SiteUserData author = state.EnsureSiteUser(state.SiteOfWeb(web), Context.Caller?.LoginName);
            ListItemData item = state.AddItem(web, list, folder, name, isFolder ? FileSystemObjectType.Folder : FileSystemObjectType.File, author);
            _newId.Value = item.Id;
            _createIn = null;
            return state.Entry(web, list, item);
        }

        private sealed class NewItemId
        {
            public int Value;
        }
    }

    /// <summary>Turns stored field values into CSOM values and back.</summary>
    internal static class FieldValues
    {
        public static object Read(SharePointState state, ItemEntry entry, string fieldName)
        {
            switch (fieldName)
            {
                case "ID":
                    return entry.Item.Id;
                case "FileLeafRef":
                    return entry.Url.Substring(entry.Url.LastIndexOf('/') + 1);
                case "FileRef":
                    return entry.Url;
                case "FileDirRef":
                    return entry.Url.Substring(0, entry.Url.LastIndexOf('/'));
                case "FSObjType":
                    return entry.Item.Type == FileSystemObjectType.Folder ? 1 : 0;
            }
            JToken token;
            if (fieldName == "UniqueId" && !entry.Item.Values.ContainsKey(fieldName))
            {
                return SharePointState.UniqueIdOf(entry);
            }
            if (!entry.Item.Values.TryGetValue(fieldName, out token))
            {
                return null;
            }
            return fieldName == "ContentTypeId" && token.Type == JTokenType.String ? new ContentTypeId((string)token) : ToValue(token);
        }

        private static object ToValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                case JTokenType.Integer:
                    long number = token.Value<long>();
                    return number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Date:
                    return token.Value<DateTime>();
                case JTokenType.Object:
                    return ToLookup((JObject)token);
                case JTokenType.Array:
                    List<object> values = token.Select(ToValue).ToList();
                    if (values.Count > 0 && values.All(v => v is FieldUserValue))
                    {
                        return values.Cast<FieldUserValue>().ToArray();
                    }
                    if (values.Count > 0 && values.All(v => v is FieldLookupValue))
                    {
                        return values.Cast<FieldLookupValue>().ToArray();
                    }
                    return values.Select(v => Convert.ToString(v)).ToArray();
                default:
                    return token.ToString();
            }
        }

        private static object ToLookup(JObject value)
        {
            if (value["lookupId"] == null)
            {
                return value.ToString();
            }
            FieldLookupValue lookup = value["email"] != null ? new FieldUserValue { Email = (string)value["email"] } : new FieldLookupValue();
            lookup.LookupId = (int)value["lookupId"];
            lookup.LookupValue = (string)value["lookupValue"];
            return lookup;
        }

        /// <summary>A value set by the indexer as stored: users and lookups as {lookupId, lookupValue, email}.</summary>
        public static JToken Write(SharePointState state, object value)
        {
            if (value == null)
            {
                return JValue.CreateNull();
            }
            if (value is User user)
            {
                SiteUserData data = user.Resolve(state) as SiteUserData;
                if (data == null)
                {
                    throw new ServerException("User cannot be found.", "System.ArgumentException");
                }
                return SharePointState.UserValue(data);
            }
            if (value is FieldLookupValue lookup)
            {
                // The lookup value and email are stored as the client gives them. SharePoint
                // instead resolves them from LookupId. So a value set with only LookupId reads
                // back here with a null LookupValue.
                JObject stored = new JObject { ["lookupId"] = lookup.LookupId, ["lookupValue"] = lookup.LookupValue };
                if (lookup is FieldUserValue userValue)
                {
                    stored["email"] = userValue.Email;
                }
                return stored;
            }
            if (value is ContentTypeId contentTypeId)
            {
                return contentTypeId.StringValue;
            }
            if (value is string || !(value is IEnumerable))
            {
                return JToken.FromObject(value);
            }
            return new JArray(((IEnumerable)value).Cast<object>().Select(v => Write(state, v)));
        }
    }

    public class ListItemCreationInformation
    {
        /// <summary>The server-relative url of the folder to make the item in (null: the root folder).</summary>
        public string FolderUrl { get; set; }
        /// <summary>The name of a new folder.</summary>
        public string LeafName { get; set; }
        public FileSystemObjectType UnderlyingObjectType { get; set; }
    }

    public enum FileSystemObjectType
    {
        Invalid = -1,
        File = 0,
        Folder = 1,
        Web = 2
    }

    public class FieldLookupValue
    {
        public int LookupId { get; set; }
        /// <summary>
        /// LookupValue can be set in this stub, unlike CSOM, where it is read-only and SharePoint
        /// fills it in from LookupId.
        /// </summary>
        public string LookupValue { get; set; }
    }

    public class FieldUserValue : FieldLookupValue
    {
        /// <summary>
        /// Email can be set in this stub, unlike CSOM, where it is read-only and filled in by
        /// SharePoint.
        /// </summary>
        public string Email { get; set; }
    }

    /// <summary>A content type id ("0x0101..."), as the value of a ContentType's Id.</summary>
    public class ContentTypeId
    {
        internal ContentTypeId(string value)
        {
            StringValue = value;
        }

        public string StringValue { get; }

        public override string ToString()
        {
            return StringValue;
        }
    }
}
