/*
 * Deletes a SharePoint list item through the noticeboard datastore's client context.
 */
using Microsoft.SharePoint.Client;
using Noticeboard.BLL.SharePointSync.Data.Database;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint.Api.News
{
    public class DeleteNews
    {
        private readonly INoticeboardDatastore _noticeboardDatastore;

        public DeleteNews(INoticeboardDatastore noticeboardDatastore)
        {
            _noticeboardDatastore = noticeboardDatastore;
        }

        internal void Delete(ListItem item)
        {
            // DeleteObject only queues the deletion; the following ExecuteQueryRetry sends it to
            // SharePoint.
            item.DeleteObject();
            _noticeboardDatastore.Context.ExecuteQueryRetry();
        }

    }
}
