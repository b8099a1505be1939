// Stand-in for SharePoint Online CSOM, kept in memory: folders, found by server-relative url: a web's root folder,
// plain folders of a web (the state's "folders" of a web), a list's root folder and the folder items of a list.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class Folder : ClientObject
    {
        /// <summary>For a folder reached by its url: the url, which MoveTo changes.</summary>
        private FolderUrl _url;
        private string _welcomePage;
        private IList<ContentTypeId> _uniqueContentTypeOrder;
        private FolderCollection _folders;
        private FileCollection _files;
        private Folder _parentFolder;
        private ListItem _listItemAllFields;

        internal Folder(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        /// <summary>The folder at a server-relative url of a site collection; a Load of it fails the request when there is none.</summary>
        internal static Folder At(ClientRuntimeContext context, string url)
        {
            FolderUrl path = new FolderUrl { Value = url };
            Folder folder = new Folder(context, state => state.FindFolder(state.FindSite(context.Url), path.Value)) { _url = path };
            return folder.FailLoadWhenMissing(folder, "System.IO.FileNotFoundException", "File Not Found.");
        }

        public string Name
        {
            get { return Get((ItemEntry e) => e.Item == null && e.List == null && e.Url == e.Web.ServerRelativeUrl ? "" : e.Url.Substring(e.Url.LastIndexOf('/') + 1)); }
        }

        public string ServerRelativeUrl
        {
            get { return Get((ItemEntry e) => e.Url); }
        }

        /// <summary>The welcome page of a web's root folder, relative to it.</summary>
        public string WelcomePage
        {
            get { return _welcomePage ?? Get((ItemEntry e) => e.Url == e.Web.ServerRelativeUrl && e.List == null ? e.Web.WelcomePage : null); }
            set { _welcomePage = value; }
        }

        /// <summary>The order of the content types on a list's new button (set on the list's root folder).</summary>
        public IList<ContentTypeId> UniqueContentTypeOrder
        {
            get
            {
                return _uniqueContentTypeOrder
                    ?? Get((ItemEntry e) => e.List?.UniqueContentTypeOrder.Select(id => new ContentTypeId(id)).ToList());
            }
            set { _uniqueContentTypeOrder = value; }
        }

        public FolderCollection Folders
        {
            get { return _folders ?? (_folders = new FolderCollection(Context, this)); }
        }

        public FileCollection Files
        {
            get { return _files ?? (_files = new FileCollection(Context, this)); }
        }

        public Folder ParentFolder
        {
            get
            {
                return _parentFolder ?? (_parentFolder = new Folder(Context, state =>
                    Resolve(state) is ItemEntry e && e.Url != e.Web.ServerRelativeUrl
                        ? state.FindFolder(state.SiteOfWeb(e.Web), e.Url.Substring(0, e.Url.LastIndexOf('/'))) : null));
            }
        }

        /// <summary>The folder's list item (none for a root or plain folder).</summary>
        public ListItem ListItemAllFields
        {
            get { return _listItemAllFields ?? (_listItemAllFields = new ListItem(Context, state => Resolve(state) is ItemEntry e && e.Item != null ? e : null)); }
        }

        /// <summary>Saves the welcome page (of a web's root folder) and the content type order (of a list's root folder) set so far.</summary>
        public void Update()
        {
            string welcomePage = _welcomePage;
            List<string> order = _uniqueContentTypeOrder?.Select(id => id.StringValue).ToList();
            Context.Enqueue(state =>
            {
                ItemEntry folder = Require<ItemEntry>(state);
                if (welcomePage != null)
                {
                    if (folder.List != null || folder.Url != folder.Web.ServerRelativeUrl)
                    {
                        throw new ServerException("The stand-in keeps the welcome page of a web's root folder only.", "System.NotSupportedException");
                    }
                    folder.Web.WelcomePage = welcomePage;
                }
                if (order != null)
                {
                    if (folder.List == null || folder.Item != null)
                    {
                        throw new ServerException("The stand-in keeps the content type order of a list's root folder only.", "System.NotSupportedException");
                    }
                    folder.List.UniqueContentTypeOrder = order;
                }
                state.Changed = true;
            });
        }

        /// <summary>Moves (renames) a folder of a list, with everything in it, to a url in the same list.</summary>
        public void MoveTo(string newUrl)
        {
            Context.Enqueue(state =>
            {
                ItemEntry folder = Require<ItemEntry>(state);
                string target = SharePointState.ServerRelative(newUrl);
                SiteData site = state.SiteOfWeb(folder.Web);
                int slash = target.LastIndexOf('/');
                ItemEntry parent = state.FindFolder(site, target.Substring(0, slash));
                if (folder.Item == null || parent == null || parent.List != folder.List)
                {
                    throw new ServerException("The stand-in moves a folder of a list to a folder of the same list only.", "System.ArgumentException");
                }
                if (state.FindFolder(site, target) != null)
                {
                    throw new ServerException("A file or folder with the name " + target + " already exists.", "Microsoft.SharePoint.SPException");
                }
                string oldPath = SharePointState.PathIn(folder.Item);
                string newPath = SharePointState.Below(SharePointState.ListUrl(folder.Web, folder.List), target);
                foreach (ListItemData item in folder.List.Items)
                {
                    string rest = SharePointState.Below(oldPath, item.Folder);
                    if (rest != null)
                    {
                        item.Folder = SharePointState.Combine(newPath, rest).TrimStart('/');
                    }
                }
                folder.Item.Folder = SharePointState.Below(SharePointState.ListUrl(folder.Web, folder.List), parent.Url);
                folder.Item.Name = target.Substring(slash + 1);
                if (_url != null)
                {
                    _url.Value = target;
                }
                state.Changed = true;
            });
        }

        private sealed class FolderUrl
        {
            public string Value;
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        private readonly Folder _parent;

        internal FolderCollection(ClientRuntimeContext context, Folder parent)
            : base(context, state => parent.Resolve(state) is ItemEntry e ? state.SubFolders(e) : null,
                data => Folder.At(context, ((ItemEntry)data).Url))
        {
            _parent = parent;
        }

        /// <summary>
        /// Makes the folder (a server-relative url, or a name in this folder) unless it exists; its parent must
        /// exist. In a list it is a folder item; elsewhere a plain folder of the web.
        /// </summary>
        public Folder Add(string url)
        {
            Func<SharePointState, string> target = state => _parent.Resolve(state) is ItemEntry e
                ? (url.StartsWith("/") || url.Contains("://") ? SharePointState.ServerRelative(url) : SharePointState.Combine(e.Url, url))
                : null;
            Context.Enqueue(state =>
            {
                ItemEntry parent = _parent.Require<ItemEntry>(state);
                SiteData site = state.SiteOfWeb(parent.Web);
                string path = target(state);
                if (state.FindFolder(site, path) != null)
                {
                    return;
                }
                int slash = path.LastIndexOf('/');
                ItemEntry container = state.FindFolder(site, path.Substring(0, slash));
                if (container == null)
                {
                    throw new ServerException("File Not Found.", "System.IO.FileNotFoundException");
                }
                if (container.List != null)
                {
                    string folder = SharePointState.Below(SharePointState.ListUrl(container.Web, container.List), container.Url);
                    state.AddItem(container.Web, container.List, folder, path.Substring(slash + 1), FileSystemObjectType.Folder,
                        state.EnsureSiteUser(site, Context.Caller?.LoginName));
                }
                else
                {
                    container.Web.Folders.Add(SharePointState.Below(container.Web.ServerRelativeUrl, path));
                    state.Changed = true;
                }
            });
            return new Folder(Context, state =>
            {
                string path = target(state);
                return path == null ? null : state.FindFolder(state.FindSite(Context.Url), path);
            });
        }
    }
}
