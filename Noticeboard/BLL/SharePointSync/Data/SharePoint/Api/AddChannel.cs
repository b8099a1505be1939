/*
 * Mirrors a noticeboard channel hierarchy into SharePoint list folders. Each channel becomes a
 * folder whose leaf name is its ChannelID and whose Title is the channel name, nested under its
 * ancestors' folders. Add first recurses up to the parent so every ancestor folder exists before
 * the child's folder is looked up. It then builds the parent path from ChannelIDs and hands it to
 * GetOrAddFolder, which resolves that path under the list root and returns a subfolder with a
 * matching name or creates a new folder item. Failures are logged and rethrown.
 */
using System;
using Briretro.DAL.EF.DAL;
using Microsoft.SharePoint.Client;
using System.Linq;
using Briretro.BLL.Managers;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint.Api
{
    public class AddChannel
    {
        private readonly INoticeboardDatastore _noticeboardDatastore;
        private readonly ILogger _logger;

        public AddChannel(INoticeboardDatastore noticeboardDatastore, ILogger logger)
        {
            _noticeboardDatastore = noticeboardDatastore;
            _logger = logger;
        }

        /// <summary>
        /// Recursion depth equals the channel's nesting depth, and every ancestor is passed to
        /// GetOrAddFolder again, so calling Add on a chain that already exists finds the existing
        /// folders instead of adding new ones.
        /// </summary>
        public Folder Add(NB_Channel channel)
        {
            try
            {
                _logger.Info($"Adding channel to SharePoint. ChannelID: {channel.ChannelID}, Name: {channel.Name}");

                if (channel.NB_ChannelParent != null)
                {
                    _logger.Info($"Ensuring parent channel of '{channel.Name}' is synced. ParentChannelID: {channel.NB_ChannelParent.ChannelID}, ParentChennelName: {channel.NB_ChannelParent.Name}");
                    // The parent's folder must exist before this channel's folder can be created
                    // inside it; the folder returned here is discarded and the path is rebuilt
                    // from IDs below.
                    Add(channel.NB_ChannelParent);
                }
                else
                {
                    _logger.Info($"Channel '{channel.Name}' has no parent");
                }

                // Empty for a root channel, so its folder is created directly under the list root
                // folder.
                var parentFolderUrl = GetParentFolderUrl(channel);
                _logger.Info("Parent folder URL retrieved: " + parentFolderUrl);

                // The leaf name is the numeric ChannelID and the channel name goes only into the
                // Title field, so renaming a channel does not change its folder path.
                var folder = GetOrAddFolder(parentFolderUrl, channel.ChannelID.ToString(), channel.Name);
                _logger.Info($"Channel added to SharePoint successfully. ChannelID: {channel.ChannelID}, Name: {channel.Name}, SharePointFolder: {folder.Name}");
                
                return folder;

            }
            catch (Exception exception)
            {
                _logger.Error($"Error adding channel to SharePoint. ChannelID: {channel.ChannelID}, Name: {channel.Name}. Error: {exception.Message} {exception.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// folderurl is relative to the list root (for example "3/7"), and a null or empty value
        /// means the root itself; foldername is matched ignoring case under the invariant culture.
        /// </summary>
        public Folder GetOrAddFolder(string folderurl, string foldername, string foldertitle)
        {
            try
            {
                // With root URL R and folderurl "3/7" this resolves R + "/3/7"; with an empty
                // folderurl it resolves R.
                var folder = _noticeboardDatastore.List.ParentWeb.GetFolderByServerRelativeUrl(_noticeboardDatastore.List.RootFolder.EnsureProperty(rf => rf.ServerRelativeUrl) + (string.IsNullOrEmpty(folderurl) ? "" : "/" + folderurl));
                // The folder request is executed before EnsureProperties loads its child folders
                // and URL.
                _noticeboardDatastore.Context.ExecuteQueryRetry();
                // ParentFolder.Name is loaded only for the "already exists" log message.
                folder.EnsureProperties(c => c.Folders, c => c.ServerRelativeUrl, c => c.Name, c => c.ParentFolder.Name);
                _logger.Info("Folder properties ensured. FolderUrl: " + folder.ServerRelativeUrl);

                var returnFolder = folder.Folders.FirstOrDefault(f => f.Name.Equals(foldername, StringComparison.InvariantCultureIgnoreCase));
                if (returnFolder == null)
                {
                    // Creating the folder through the list's AddItem yields a list item, so its
                    // Title can be set and sent in the same round trip.
                    var newFolderInfo = new ListItemCreationInformation
                    {
                        UnderlyingObjectType = FileSystemObjectType.Folder,
                        FolderUrl = folder.ServerRelativeUrl,
                        LeafName = foldername
                    };

                    ListItem item = _noticeboardDatastore.List.AddItem(newFolderInfo);
                    item["Title"] = foldertitle.ToString();
                    item.Update();

                    // Loading item.Folder in the same query makes its ServerRelativeUrl available
                    // to the log line and to the caller without another request.
                    _noticeboardDatastore.Context.Load(folder.Folders);
                    _noticeboardDatastore.Context.Load(item.Folder);
                    _noticeboardDatastore.Context.ExecuteQueryRetry();

                    _logger.Info($"Folder created in SharePoint successfully. FolderName: {foldername}, FolderTitle: {foldertitle}, ServerRelativeUrl: {item.Folder.ServerRelativeUrl}");
                    return item.Folder;
                }
                else
                {
                    _logger.Info($"Folder already exists in SharePoint. ExistingFolderName: {returnFolder.Name}, ParentFolderUrl: {folder.ServerRelativeUrl}, ParentFolderName: {folder.ParentFolder.Name}");
                    return returnFolder;
                }
            }
            catch (Exception exception)
            {
                _logger.Error($"Error getting or adding folder to SharePoint. FolderUrl: {folderurl}, FolderName: {foldername}, FolderTitle: {foldertitle}. Error: {exception.Message} {exception.StackTrace}");
                throw;
            }
        }

        private static string GetParentFolderUrl(NB_Channel channel)
        {
            return channel.NB_ChannelParent != null ? GetFolderUrl(channel.NB_ChannelParent) : String.Empty;
        }

        private static string GetFolderUrl(NB_Channel channel)
        {
            var parentChannel = channel;
            var fullUrl = channel.ChannelID.ToString();
            while (parentChannel.NB_ChannelParent != null)
            {
                parentChannel = parentChannel.NB_ChannelParent;
                fullUrl = parentChannel.ChannelID + "/" + fullUrl;
            }
            return fullUrl;
        }
    }
}
