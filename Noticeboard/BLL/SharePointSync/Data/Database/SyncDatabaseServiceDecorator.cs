/*
 * Base for the channel and news sync services: it forwards the three write operations of
 * ISyncDatabaseService to a wrapped instance, so subclasses only add their own read queries.
 */
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.SharePointSync.Data.Database
{
    public abstract class SyncDatabaseServiceDecorator : ISyncDatabaseService
    {
        /// <summary>
        /// The wrapped service that does the actual writes.
        /// </summary>
        private readonly ISyncDatabaseService _storage;

        public SyncDatabaseServiceDecorator(ISyncDatabaseService storage)
        {
            _storage = storage;
        }

        public void RemoveAllSyncItems()
        {
            _storage.RemoveAllSyncItems();
        }

        public void RemoveSyncItem(NB_SyncItem syncItem)
        {
            _storage.RemoveSyncItem(syncItem);
        }

        public void StoreSyncInformations(NB_SyncType type, int itemId, StoredInSharePointResult result)
        {
            _storage.StoreSyncInformations(type, itemId, result);
        }
    }
}
