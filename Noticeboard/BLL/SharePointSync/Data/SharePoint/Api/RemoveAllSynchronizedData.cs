/*
 * Deletes the entire SharePoint list behind the datastore in one query, which removes every synced
 * folder and item along with it.
 */
using Noticeboard.BLL;
using Noticeboard.BLL.SharePointSync;
using Microsoft.SharePoint.Client;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint.Api
{
    public class RemoveAllSynchronizedData
    {
        private readonly INoticeboardDatastore _datastore;

        public RemoveAllSynchronizedData(INoticeboardDatastore datastore)
        {
            _datastore = datastore;
        }

        public void RemoveAll()
        {
            var context = _datastore.Context;
            var list = _datastore.List;
            // DeleteObject only queues the deletion on the context; nothing changes on the server
            // until ExecuteQueryRetry runs.
            list.DeleteObject();
            context.ExecuteQueryRetry();
        }
    }
}
