/*
 * Keeps sync bookkeeping in NB_SyncItems through the unit of work: it inserts or updates a record
 * after an item is stored in SharePoint, deletes one record, or clears the table. Each method
 * calls SaveChanges itself, so every call is written at once.
 */
using System.Data;
using System.Linq;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;

namespace Noticeboard.BLL.SharePointSync.Data.Database
{
    public class SyncDatabaseService : ISyncDatabaseService
    {
        private readonly IUnitOfWork _uow;

        public SyncDatabaseService(IUnitOfWork uow)
        {
            _uow = uow;
        }

        public void StoreSyncInformations(NB_SyncType type, int itemId, StoredInSharePointResult result)
        {
            // The lookup is by DestinationId, the SharePoint item id as a string, not by itemId
            // and type, so each SharePoint item has at most one matched record.
            var syncItem = GetSyncItem(result);

            if (syncItem == null)
            {
                syncItem = new NB_SyncItem()
                {
                    ItemId = itemId,
                    DestinationId = result.SharePointItemId.ToString(),
                    SyncType = type
                };

                _uow.GetRepository<NB_SyncItem>().Add(syncItem);
            }

            // The timestamp is set for both new and existing records, marking when the item was
            // last pushed.
            syncItem.Synchronized = result.SyncTime;

            _uow.SaveChanges();
        }

        private NB_SyncItem GetSyncItem(StoredInSharePointResult sharePointResult)
        {
            return _uow.GetRepository<NB_SyncItem>().Query().FirstOrDefault(x => x.DestinationId == sharePointResult.SharePointItemId.ToString());
        }

        public void RemoveSyncItem(NB_SyncItem syncItem)
        {
            _uow.GetRepository<NB_SyncItem>().Delete(syncItem);
            _uow.SaveChanges();
        }

        public void RemoveAllSyncItems()
        {
            // The table is emptied with raw SQL, bypassing entity tracking, and then SaveChanges
            // is called.
            _uow.SqlQuery("DELETE FROM NB_SyncItems", CommandType.Text);
            _uow.SaveChanges();
        }
    }
}
