// Stand-in for SharePoint Online CSOM, kept in memory: files (a library's file items, or files in plain folders of
// a web), their bytes, versions, check-out, check-in, publishing and approval. Versions are kept when the list has
// versioning on; a list with minor versions makes new files drafts (0.1). Saving a checked-out file replaces its
// current bytes (there is no separate draft of the checked-out copy).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class File : ClientObject
    {
        private ListItem _listItemAllFields;
        private FileVersionCollection _versions;
        private User _checkedOutByUser;

        internal File(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
            FailLoadWhenMissing(this, "System.IO.FileNotFoundException", "File Not Found.");
        }

        /// <summary>Whether the file exists (a Load of Exists alone does not fail for a missing file).</summary>
        public bool Exists
        {
            get { return Context.Run(state => Resolve(state) != null); }
        }

        public string ServerRelativeUrl
        {
            get { return Get((ItemEntry e) => e.Url); }
        }

        public CheckOutType CheckOutType
        {
            get { return Get((ItemEntry e) => e.Item.File.CheckOutType); }
        }

        public User CheckedOutByUser
        {
            get
            {
                return _checkedOutByUser ?? (_checkedOutByUser = new User(Context, state =>
                    Resolve(state) is ItemEntry e ? state.FindSiteUser(state.SiteOfWeb(e.Web), e.Item.File.CheckedOutBy) : null));
            }
        }

        public int MajorVersion
        {
            get { return Get((ItemEntry e) => e.Item.File.MajorVersion); }
        }

        public int MinorVersion
        {
            get { return Get((ItemEntry e) => e.Item.File.MinorVersion); }
        }

        public DateTime TimeLastModified
        {
            get { return Get((ItemEntry e) => e.Item.File.TimeLastModified); }
        }

        /// <summary>The earlier versions, oldest first.</summary>
        public FileVersionCollection Versions
        {
            get { return _versions ?? (_versions = new FileVersionCollection(Context, state => (Resolve(state) as ItemEntry)?.Item.File.Versions)); }
        }

        /// <summary>The file's list item (none for a file outside lists).</summary>
        public ListItem ListItemAllFields
        {
            get { return _listItemAllFields ?? (_listItemAllFields = new ListItem(Context, state => Resolve(state) is ItemEntry e && e.List != null ? e : null)); }
        }

        /// <summary>The file's bytes, set at ExecuteQuery.</summary>
        public ClientResult<Stream> OpenBinaryStream()
        {
            ClientResult<Stream> result = new ClientResult<Stream>();
            Context.Enqueue(state => result.Value = new MemoryStream(Require<ItemEntry>(state).Item.File.Content ?? new byte[0]));
            return result;
        }

        /// <summary>The web parts of the page.</summary>
        public WebParts.LimitedWebPartManager GetLimitedWebPartManager(WebParts.PersonalizationScope scope)
        {
            return new WebParts.LimitedWebPartManager(Context, state => Resolve(state) as ItemEntry);
        }

        /// <summary>Checks the file out to the caller; the request fails when it is checked out already.</summary>
        public void CheckOut()
        {
            Change((state, entry, file) =>
            {
                if (file.CheckOutType != CheckOutType.None)
                {
                    throw new ServerException("The file \"" + entry.Url + "\" is checked out for editing by " + file.CheckedOutBy + ".",
                        "Microsoft.SharePoint.SPFileCheckOutException");
                }
                file.CheckOutType = CheckOutType.Online;
                file.CheckedOutBy = Context.Caller?.LoginName;
            });
        }

        /// <summary>Checks the file in as a new major or minor version (OverwriteCheckIn keeps the version).</summary>
        public void CheckIn(string comment, CheckinType checkInType)
        {
            Change((state, entry, file) =>
            {
                RequireCheckedOut(entry, file);
                if (checkInType != CheckinType.OverwriteCheckIn)
                {
                    NewVersion(entry.List, file, checkInType == CheckinType.MajorCheckIn, comment);
                }
                file.CheckOutType = CheckOutType.None;
                file.CheckedOutBy = null;
            });
        }

        public void UndoCheckOut()
        {
            Change((state, entry, file) =>
            {
                RequireCheckedOut(entry, file);
                file.CheckOutType = CheckOutType.None;
                file.CheckedOutBy = null;
            });
        }

        /// <summary>Publishes a draft (minor) version as the next major version; the file must not be checked out.</summary>
        public void Publish(string comment)
        {
            Change((state, entry, file) =>
            {
                if (file.CheckOutType != CheckOutType.None)
                {
                    throw new ServerException("The file \"" + entry.Url + "\" is checked out. It must be checked in before being published.",
                        "Microsoft.SharePoint.SPFileCheckOutException");
                }
                if (file.MinorVersion != 0)
                {
                    NewVersion(entry.List, file, true, comment);
                }
            });
        }

        /// <summary>Approves the file's item (its _ModerationStatus becomes 0, approved).</summary>
        public void Approve(string comment)
        {
            Change((state, entry, file) =>
            {
                entry.Item.Values["_ModerationStatus"] = 0;
                entry.Item.Values["_ModerationComments"] = comment;
            });
        }

        public void DeleteObject()
        {
            Change((state, entry, file) => (entry.List == null ? entry.Web.Files : entry.List.Items).Remove(entry.Item));
        }

        private void Change(Action<SharePointState, ItemEntry, FileData> change)
        {
            Context.Enqueue(state =>
            {
                ItemEntry entry = Require<ItemEntry>(state);
                change(state, entry, entry.Item.File);
                state.Changed = true;
            });
        }

        private static void RequireCheckedOut(ItemEntry entry, FileData file)
        {
            if (file.CheckOutType == CheckOutType.None)
            {
                throw new ServerException("The file \"" + entry.Url + "\" is not checked out.", "Microsoft.SharePoint.SPFileCheckOutException");
            }
        }

        /// <summary>Keeps the current version among the versions (when the list keeps versions) and numbers the next one.</summary>
        internal static void NewVersion(ListData list, FileData file, bool major, string comment)
        {
            if (list == null || !(list.EnableVersioning || list.EnableMinorVersions))
            {
                return;
            }
            file.Versions.Add(new FileVersionData
            {
                Id = file.MajorVersion * 512 + file.MinorVersion,
                VersionLabel = file.MajorVersion + "." + file.MinorVersion,
                Created = file.TimeLastModified,
                CheckInComment = comment,
                Content = file.Content
            });
            if (major || !list.EnableMinorVersions)
            {
                file.MajorVersion++;
                file.MinorVersion = 0;
            }
            else
            {
                file.MinorVersion++;
            }
        }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        private readonly Folder _folder;

        internal FileCollection(ClientRuntimeContext context, Folder folder)
            : base(context, state => folder.Resolve(state) is ItemEntry e ? state.FilesIn(e) : null, data => ByUrl(context, ((ItemEntry)data).Url))
        {
            _folder = folder;
        }

        /// <summary>
        /// Adds a file (Url: a server-relative url, or a name in this folder) to the folder its url names. An
        /// existing file is replaced when Overwrite is set (as a new version unless the caller has it checked
        /// out), else the request fails; so it does when another user has the file checked out.
        /// </summary>
        public File Add(FileCreationInformation parameters)
        {
            string url = parameters.Url;
            bool overwrite = parameters.Overwrite;
            byte[] content = parameters.Content ?? new byte[0];
            Func<SharePointState, string> target = state => _folder.Resolve(state) is ItemEntry e
                ? (url.StartsWith("/") || url.Contains("://") ? SharePointState.ServerRelative(url) : SharePointState.Combine(e.Url, url))
                : null;
            Context.Enqueue(state =>
            {
                ItemEntry folder = _folder.Require<ItemEntry>(state);
                SiteData site = state.SiteOfWeb(folder.Web);
                string path = target(state);
                int slash = path.LastIndexOf('/');
                ItemEntry container = state.FindFolder(site, path.Substring(0, slash));
                if (container == null)
                {
                    throw new ServerException("File Not Found.", "System.IO.FileNotFoundException");
                }
                string caller = Context.Caller?.LoginName;
                DateTime now = DateTime.UtcNow;
                ItemEntry existing = state.FindFile(site, path);
                if (existing != null)
                {
                    FileData file = existing.Item.File;
                    if (!overwrite)
                    {
                        throw new ServerException("A file with the name " + path + " already exists.", "Microsoft.SharePoint.SPException");
                    }
                    bool checkedOutByCaller = file.CheckOutType != CheckOutType.None && string.Equals(file.CheckedOutBy, caller, StringComparison.OrdinalIgnoreCase);
                    if (file.CheckOutType != CheckOutType.None && !checkedOutByCaller)
                    {
                        throw new ServerException("The file " + path + " is checked out for editing by " + file.CheckedOutBy + ".", "Microsoft.SharePoint.SPFileLockException");
                    }
                    if (!checkedOutByCaller)
                    {
                        File.NewVersion(existing.List, file, false, null);
                    }
                    file.Content = content;
                    file.TimeLastModified = now;
                    existing.Item.Values["Modified"] = now;
                    state.Changed = true;
                    return;
                }
                string root = container.List == null ? container.Web.ServerRelativeUrl : SharePointState.ListUrl(container.Web, container.List);
                ListItemData item = state.AddItem(container.Web, container.List, SharePointState.Below(root, container.Url), path.Substring(slash + 1),
                    FileSystemObjectType.File, state.EnsureSiteUser(site, caller));
                bool draft = container.List != null && container.List.EnableMinorVersions;
                item.File = new FileData { Content = content, MajorVersion = draft ? 0 : 1, MinorVersion = draft ? 1 : 0, TimeCreated = now, TimeLastModified = now };
            });
            return new File(Context, state =>
            {
                string path = target(state);
                return path == null ? null : state.FindFile(state.FindSite(Context.Url), path);
            });
        }

        internal static File ByUrl(ClientRuntimeContext context, string url)
        {
            return new File(context, state => state.FindFile(state.FindSite(context.Url), url));
        }
    }

    public class FileCreationInformation
    {
        /// <summary>A server-relative url, or a name in the folder the file is added to.</summary>
        public string Url { get; set; }
        public bool Overwrite { get; set; }
        public byte[] Content { get; set; }
    }

    public class FileVersion : ClientObject
    {
        internal FileVersion(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public int ID
        {
            get { return Get((FileVersionData v) => v.Id); }
        }

        public string VersionLabel
        {
            get { return Get((FileVersionData v) => v.VersionLabel); }
        }

        public DateTime Created
        {
            get { return Get((FileVersionData v) => v.Created); }
        }
    }

    public class FileVersionCollection : ClientObjectCollection<FileVersion>
    {
        private readonly Func<SharePointState, List<FileVersionData>> _versions;

        internal FileVersionCollection(ClientRuntimeContext context, Func<SharePointState, List<FileVersionData>> versions)
            : base(context, versions, data => new FileVersion(context, state => versions(state)?.Find(v => v.Id == ((FileVersionData)data).Id)))
        {
            _versions = versions;
        }

        public FileVersion this[int index]
        {
            get { return new FileVersion(Context, state => _versions(state)?.ElementAtOrDefault(index)); }
        }
    }

    public enum CheckOutType
    {
        Online = 0,
        Offline = 1,
        None = 2
    }

    public enum CheckinType
    {
        MinorCheckIn = 0,
        MajorCheckIn = 1,
        OverwriteCheckIn = 2
    }
}
