/*
 * Shared sync-record operations: store a SharePoint write's outcome for an item of a sync type, or
 * remove records.
 */
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.SharePointSync.Data.Database
{
    public interface ISyncDatabaseService
    {
        void StoreSyncInformations(NB_SyncType type, int itemId, StoredInSharePointResult result);
        void RemoveSyncItem(NB_SyncItem syncItem);
        void RemoveAllSyncItems();
    }
}
