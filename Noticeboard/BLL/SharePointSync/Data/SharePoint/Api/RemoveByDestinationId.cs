/*
 * Deletes one list item from the synced SharePoint list, identified by its SharePoint item ID.
 */
using System;
using Noticeboard.BLL;
using Microsoft.SharePoint.Client;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint.Api
{
    public class RemoveByDestinationId
    {
        private readonly INoticeboardDatastore _datastore;

        public RemoveByDestinationId(INoticeboardDatastore datastore)
        {
            _datastore = datastore;
        }

        public void Remove(int destinationId)
        {
            // SharePoint list item IDs start at 1, so zero and negative values are rejected before
            // any server call.
            if (destinationId <= 0)
                throw new ArgumentException("Invalid destination: destinationId");

            var item = _datastore.List.GetItemById(destinationId);
            // The item is fetched in its own round trip, and the queued delete is sent in a second
            // one.
            _datastore.Context.ExecuteQueryRetry();
            item.DeleteObject();
            _datastore.Context.ExecuteQueryRetry();
        }
    }
}
