/*
 * Database side of news synchronization: ids of news needing sync, each item, its sync records and
 * comments, and records of deleted news.
 */
using System.Collections.Generic;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.SharePointSync.Data.Database
{
    public interface ISyncNewsDatabaseService : ISyncDatabaseService
    {
        IList<int> GetNewsIdsToSync();
        NB_Item GetNewsItem(int id);
        IList<NB_SyncItem> GetSyncItemsForDeletedNews();
        IList<NB_SyncItem> GetSyncItems(NB_Item newsItem);
        IList<Comment> GetItemComments(int itemId);
    }
}
