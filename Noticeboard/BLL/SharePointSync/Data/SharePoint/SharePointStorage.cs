/*
 * Handles removal from SharePoint by passing Remove to an object that deletes one item by its
 * destination ID, and RemoveAll to one that removes all synchronized data; it keeps no state of
 * its own.
 */
using System.Collections.Generic;
using Noticeboard.BLL.SharePointSync.Data.SharePoint.Api;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint
{
    public class SharePointStorage : ISharePointStorage
    {
        private RemoveByDestinationId _removeItemById;
        private RemoveAllSynchronizedData _removeAll;

        public SharePointStorage(RemoveByDestinationId removeItemById, RemoveAllSynchronizedData removeAll)
        {
            _removeItemById = removeItemById;
            _removeAll = removeAll;
        }

        public void Remove(int destinationId)
        {
            _removeItemById.Remove(destinationId);
        }

        public void RemoveAll()
        {
            _removeAll.RemoveAll();
        }
    }
}
