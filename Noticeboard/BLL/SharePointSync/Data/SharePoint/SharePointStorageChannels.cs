/*
 * Writes noticeboard channels to SharePoint as folders and reports each outcome as a
 * StoredInSharePointResult instead of throwing. Add creates the folder and then copies the channel
 * information onto it. Update finds the existing folder by destination ID, passes it through the
 * location updater, which returns the folder to use, and then copies the information. Removal
 * calls pass through the decorator base to the wrapped storage.
 */
using System;
using Microsoft.SharePoint.Client;
using Noticeboard.BLL.SharePointSync.Data.SharePoint.Api;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint
{
    public class SharePointStorageChannels : SharePointStorageDecorator, ISharePointStorageChannels
    {
        private AddChannel _addChannel;
        private SyncChannelInformationToFolder _syncChannelToFolder;
        private GetSyncedItem _getItem;
        private UpdateChannelLocation _updateLocation;
        private readonly ILogger _logger;

        public SharePointStorageChannels(AddChannel addChannel, SyncChannelInformationToFolder syncChannelToFolder, GetSyncedItem getItem, UpdateChannelLocation updateLocation, ISharePointStorage storage, ILogger logger) : base(storage)
        {
            _addChannel = addChannel;
            _syncChannelToFolder = syncChannelToFolder;
            _getItem = getItem;
            _updateLocation = updateLocation;
            _logger = logger;
        }
        /// <summary>
        /// On success the result carries the synced item's SharePoint ID and the local time. Any
        /// exception becomes an Error result whose message joins the channel name, the exception
        /// message and the stack trace, so callers must check ActionResult.
        /// </summary>
        public StoredInSharePointResult Add(NB_Channel channel)
        {
            try
            {
                _logger.Info($"Attempting to add channel to SharePoint. ChannelID: {channel.ChannelID}, Name: {channel.Name}");
                var channelFolder = _addChannel.Add(channel);
                _logger.Info($"Channel added successfully to SharePoint. ChannelID: {channel.ChannelID}, Name: {channel.Name}");
                // Sync gets the folder that Add returned, and the Id of the item it yields is what
                // the result reports as SharePointItemId.
                var destinationItem = _syncChannelToFolder.Sync(channel, channelFolder);
                _logger.Info($"Channel synced to folder in SharePoint. ChannelID: {channel.ChannelID}, Name: {channel.Name}, SharePointItemId: {destinationItem.Id}");
                var resultStored = new StoredInSharePointResult { SharePointItemId = destinationItem.Id, SyncTime = DateTime.Now, ActionResult = StoredInSharePointResultAction.Success };
                return resultStored;
            }
            catch (Exception ex)
            {
                _logger.Error($"Error adding channel to SharePoint. ChannelID: {channel.ChannelID}, Name: {channel.Name}. Error: {ex.Message} {ex.StackTrace}");
                var error = new StoredInSharePointResult();
                error.ActionResult = StoredInSharePointResultAction.Error;
                error.Message = channel.Name + ": " + ex.Message + " " + ex.StackTrace;
                return error;
            }
        }
        /// <summary>
        /// Same result rules as Add, but nothing is logged on success or on failure.
        /// </summary>
        public StoredInSharePointResult Update(int destinationId, NB_Channel channel)
        {
            try
            {
                var channelFolder = _getItem.GetFolderBy(destinationId);
                // The folder returned by the location update replaces the fetched one, so the sync
                // writes to whichever folder it returns.
                channelFolder = _updateLocation.Update(channel, channelFolder);
                var destinationItem = _syncChannelToFolder.Sync(channel, channelFolder);
                var resultStored = new StoredInSharePointResult { SharePointItemId = destinationItem.Id, SyncTime = DateTime.Now, ActionResult = StoredInSharePointResultAction.Success };
                return resultStored;
            }
            catch (Exception ex)
            {
                var error = new StoredInSharePointResult();
                error.ActionResult = StoredInSharePointResultAction.Error;
                error.Message = channel.Name + ": " + ex.Message + " " + ex.StackTrace;
                return error;
            }
        }
    }
}
