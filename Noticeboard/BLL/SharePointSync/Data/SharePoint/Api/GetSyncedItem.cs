/*
 * Looks up objects already written to the synced SharePoint list, either as a list item by its
 * numeric ID or as a folder found by item ID or by a path relative to the list root. Each lookup
 * runs its query at once through the shared datastore context before returning.
 */
using Noticeboard.BLL;
using Noticeboard.BLL.SharePointSync;
using Microsoft.SharePoint.Client;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint.Api
{
    public class GetSyncedItem
    {
        private readonly INoticeboardDatastore _noticeboardDatastore;

        public GetSyncedItem(INoticeboardDatastore noticeboardDatastore)
        {
            _noticeboardDatastore = noticeboardDatastore;
        }

        public ListItem GetById(int destinationId)
        {
            var item = _noticeboardDatastore.List.GetItemById(destinationId);
            _noticeboardDatastore.Context.ExecuteQueryRetry();
            return item;
        }

        /// <summary>
        /// The item is fetched in one round trip and its Folder property is loaded by
        /// EnsureProperty afterwards.
        /// </summary>
        public Folder GetFolderBy(int destinationId)
        {
            var listItem = _noticeboardDatastore.List.GetItemById(destinationId);
            _noticeboardDatastore.Context.ExecuteQueryRetry();

            var folder = listItem.EnsureProperty(i => i.Folder);
            return folder;
        }

        /// <summary>
        /// Builds the URL the same way as AddChannel.GetOrAddFolder, so a null or empty folderurl
        /// returns the list root folder and "1/3" returns R + "/1/3".
        /// </summary>
        public Folder GetFolderBy(string folderurl)
        {
            var folder = _noticeboardDatastore.List.ParentWeb.GetFolderByServerRelativeUrl(_noticeboardDatastore.List.RootFolder.EnsureProperty(rf => rf.ServerRelativeUrl) + (string.IsNullOrEmpty(folderurl) ? "" : "/" + folderurl));
            _noticeboardDatastore.Context.ExecuteQueryRetry();
            return folder;
        }
    }
}
