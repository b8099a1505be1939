/*
 * Database side of channel synchronization: channels needing sync, a channel's sync record, and
 * records left behind by deleted channels.
 */
using System.Collections.Generic;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.SharePointSync.Data.Database
{
    public interface ISyncChannelsDatabaseService : ISyncDatabaseService
    {
        NB_SyncItem GetSyncItem(NB_Channel channel);
        IList<NB_Channel> GetChannelsToSync();
        IList<NB_SyncItem> GetSyncItemsForDeletedChannels();
    }
}
