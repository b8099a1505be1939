/*
 * Reads channel sync state for the SharePoint sync: which channels need pushing, the sync record
 * of one channel, and sync records whose channel is gone. The write operations are inherited from
 * the decorator base, which forwards them to the wrapped ISyncDatabaseService.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;

namespace Noticeboard.BLL.SharePointSync.Data.Database
{
    public class SyncChannelsDatabaseService : SyncDatabaseServiceDecorator, ISyncChannelsDatabaseService
    {
        private readonly IUnitOfWork _uow;

        public SyncChannelsDatabaseService(IUnitOfWork uow, ISyncDatabaseService dbService) : base(dbService)
        {
            _uow = uow;
        }

        public NB_SyncItem GetSyncItem(NB_Channel channel)
        {
            // Returns null when the channel has never been synced.
            return _uow.GetRepository<NB_SyncItem>().Query()
                .FirstOrDefault(x => x.ItemId == channel.ChannelID && x.SyncType == NB_SyncType.Channel);
        }

        public IList<NB_Channel> GetChannelsToSync()
        {
            // The LEFT JOIN keeps channels without a sync record (Synchronized IS NULL) as well as
            // those modified after their last sync; @p0 is bound to NB_SyncType.Channel.
            string sql = @"SELECT * FROM NB_Channel
                        LEFT OUTER JOIN (SELECT * FROM NB_SyncItems WHERE SyncType = @p0) as SyncItems ON NB_Channel.ChannelID = SyncItems.ItemId
                        WHERE
                        (SyncItems.Synchronized < NB_Channel.Modified) OR SyncItems.Synchronized IS NULL";

            return _uow.GetRepository<NB_Channel>().SqlQuery(sql, NB_SyncType.Channel).ToList();
        }

        public IList<NB_SyncItem> GetSyncItemsForDeletedChannels()
        {
            // Selects the sync records of type 1 in the query whose ItemId matches no NB_Channel
            // row, so the caller can remove their SharePoint counterparts.
            string sql = @"SELECT * FROM NB_SyncItems 
                        WHERE
	                    NB_SyncItems.ItemId NOT IN (SELECT ChannelID From NB_Channel) AND NB_SyncItems.SyncType = 1";

            return _uow.GetRepository<NB_SyncItem>().SqlQuery(sql).ToList();
        }
    }
}
