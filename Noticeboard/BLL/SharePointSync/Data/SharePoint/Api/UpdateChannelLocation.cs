/*
 * Moves a channel's existing SharePoint folder when the channel now sits under a different parent.
 * The target path is rebuilt from the current chain of ChannelIDs in the same way as in
 * AddChannel. The move runs only when the folder's current URL differs from the target, compared
 * ignoring case.
 */
using Noticeboard.BLL;
using Noticeboard.BLL.SharePointSync;
using Briretro.DAL.EF.DAL;
using Microsoft.SharePoint.Client;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint.Api
{
    public class UpdateChannelLocation
    {
        private readonly INoticeboardDatastore _noticeboardDatastore;

        public UpdateChannelLocation(INoticeboardDatastore noticeboardDatastore)
        {
            _noticeboardDatastore = noticeboardDatastore;
        }

        /// <summary>
        /// This method does not create the target's parent folders; it only moves the given folder
        /// and returns it.
        /// </summary>
        public Folder Update(NB_Channel channel, Folder folder)
        {
            string rootFolderUrl = _noticeboardDatastore.List.RootFolder.EnsureProperty(f => f.ServerRelativeUrl);
            var parentFolderUrl = GetParentFolderUrl(channel);
            parentFolderUrl = (parentFolderUrl.Length > 0 ? "/" + parentFolderUrl : "");
            // With root R, a channel 7 whose parent 3 sits under root channel 1 gives R +
            // "/1/3/7"; a root channel 7 gives R + "/7".
            var destinationUrl = rootFolderUrl + parentFolderUrl + "/" + channel.ChannelID;
            if (!IsLocatedAtServerRelativeUrl(folder, destinationUrl))
            {
                folder.MoveTo(destinationUrl);
                _noticeboardDatastore.Context.ExecuteQueryRetry();
            }
            // The same Folder object is returned whether or not it was moved.
            return folder;
        }

        private bool IsLocatedAtServerRelativeUrl(Folder folder, string parentFolderUrl)
        {
            return folder.EnsureProperty(f => f.ServerRelativeUrl).Equals(parentFolderUrl, System.StringComparison.OrdinalIgnoreCase);
        }

        private static System.String GetParentFolderUrl(NB_Channel channel)
        {
            return channel.NB_ChannelParent != null ? GetFolderUrl(channel.NB_ChannelParent) : System.String.Empty;
        }

        /// <summary>
        /// Walks up from the given channel, prepending each ancestor's ID: for the chain 7 → 3 → 1
        /// it yields "1/3/7".
        /// </summary>
        private static System.String GetFolderUrl(NB_Channel channel)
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
