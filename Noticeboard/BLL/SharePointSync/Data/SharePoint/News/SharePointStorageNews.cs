/*
 * Writes a news item into SharePoint under each channel it belongs to and reports an outcome per
 * stored list item. Add resolves each channel's folder path from ChannelIDs and passes it to
 * AddNews; a failure in one channel is recorded as an Error result and the loop goes on to the
 * next channel. Update deletes the items at the given destination IDs, then adds the news item
 * again through Add, returning the delete results followed by the add results. Other storage
 * operations come from the wrapped ISharePointStorage through SharePointStorageDecorator.
 */
using System;
using System.Collections.Generic;
using Noticeboard.BLL.SharePointSync.Data.SharePoint.Api;
using Noticeboard.BLL.SharePointSync.Data.SharePoint.Api.News;
using Microsoft.SharePoint.Client;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint.News
{
    public class SharePointStorageNews : SharePointStorageDecorator, ISharePointStorageNews
    {
        private readonly AddNews _addNews;
        private readonly GetSyncedItem _getItem;
        private readonly DeleteNews _deleteNews;

        public SharePointStorageNews(GetSyncedItem getItem, AddNews addNews, DeleteNews deleteNews, ISharePointStorage storage)
            : base(storage)
        {
            _getItem = getItem;
            _addNews = addNews;
            _deleteNews = deleteNews;
        }

        /// <summary>
        /// Produces one Success result per list item AddNews returns, so one channel can yield
        /// several results; SyncTime uses local time.
        /// </summary>
        public IEnumerable<StoredInSharePointResult> Add(NB_Item newsItem)
        {
            var result = new List<StoredInSharePointResult>();
            foreach (var channel in newsItem.NB_Channel)
            {
                // The path is relative to the list root, for example "1/3/7" for channel 7 under 3
                // under 1.
                var folderUrl = GetFolderUrl(channel);
                try
                {
                    foreach (ListItem listItem in _addNews.Add(folderUrl, newsItem))
                    {
                        result.Add(new StoredInSharePointResult
                                       {
                                           SharePointItemId = listItem.Id,
                                           SyncTime = DateTime.Now,
                                           ActionResult = StoredInSharePointResultAction.Success
                                       });
                    }
                }
                catch (Exception e)
                {
                    // Error results carry no SharePointItemId; the message names the channel and
                    // the item heading.
                    result.Add(new StoredInSharePointResult { ActionResult = StoredInSharePointResultAction.Error, Message = "New NewsItem not syncronized: " + e.Message + ", folder: " + channel.Name + ", Item title: " + newsItem.Heading });
                }
            }

            return result;
        }

        private string GetFolderUrl(NB_Channel channel)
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

        /// <summary>
        /// Existing items are removed rather than edited, so the re-added items get new SharePoint
        /// IDs, which appear in the Success results.
        /// </summary>
        public IEnumerable<StoredInSharePointResult> Update(IEnumerable<int> destinationIds, NB_Item newsItem)
        {
            var result = new List<StoredInSharePointResult>();
          
            foreach (var destinationId in destinationIds)
            {
                ListItem deleteListItem = null;
                try
                {
                    deleteListItem = _getItem.GetById(destinationId);
                }
                catch (Exception exception)
                {
                    // A lookup failure is reported with the Deleted action and the lookup error
                    // message, and processing moves on to the next ID.
                    result.Add(new StoredInSharePointResult
                    {
                        ActionResult = StoredInSharePointResultAction.Deleted,
                        SharePointItemId = destinationId,
                        Message = "Sharepoint Item could not be found, error message: " + exception.Message
                    });
                    continue;
                }

                if (deleteListItem != null)
                {
                    _deleteNews.Delete(deleteListItem);
                    result.Add(new StoredInSharePointResult
                    {
                        ActionResult = StoredInSharePointResultAction.Deleted,
                        SharePointItemId = destinationId,
                        Message = "Sharepoint Item deleted"
                    });
                }
                else
                {
                    result.Add(new StoredInSharePointResult
                    {
                        ActionResult = StoredInSharePointResultAction.Deleted,
                        SharePointItemId = destinationId,
                        Message = "Sharepoint Item was already deleted"
                    });
                }
                
            }

            // Add runs even when destinationIds is empty or every lookup failed.
            IEnumerable<StoredInSharePointResult> addResult = Add(newsItem);
            result.AddRange(addResult);

            return result;
        }


    }
}
