/*
 * Reads news sync state: which news items must be pushed to SharePoint, a news item by key, its
 * sync records and comments, and sync records whose news must be removed. Both selection queries
 * depend on the KeepNews configuration flag, which decides whether expired news stays in
 * SharePoint. Writes are inherited from the decorator base.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Xml.XPath;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;

namespace Noticeboard.BLL.SharePointSync.Data.Database
{
    public class SyncNewsDatabaseService : SyncDatabaseServiceDecorator, ISyncNewsDatabaseService
    {
        private readonly IUnitOfWork _uow;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly IConfigurationManager _configurationManager;

        public SyncNewsDatabaseService(IUnitOfWork uow, ISyncDatabaseService dbService, IAppSettingsManager appSettingsManager, IConfigurationManager configurationManager) : base(
            dbService)
        {
            _uow = uow;
            _appSettingsManager = appSettingsManager;
            _configurationManager = configurationManager;
        }

        public IList<int> GetNewsIdsToSync()
        {
            // The batch size comes from an app setting and defaults to 200; a non-numeric value
            // makes int.Parse throw.
            string itemsSetting = _appSettingsManager.GetAppSetting("NoticeboardNewsSyncItemsPerRun");
            int itemsPerRun = 200;
            if (!string.IsNullOrWhiteSpace(itemsSetting))
            {
                itemsPerRun = int.Parse(itemsSetting);
            }

            // Picks items never synced, modified after their last sync, or with a comment posted
            // or edited after it; only started items, and expired ones unless KeepNews is on.
            // DISTINCT is needed because the comment join yields one row per comment. Newest ids
            // come first, and the batch size is written into the SQL text.
            string sql = $@"SELECT DISTINCT TOP {itemsPerRun} NB_Item.ItemID FROM NB_Item
						LEFT OUTER JOIN Comment ON NB_Item.ItemID = Comment.ComputedNB_ItemId
                        LEFT OUTER JOIN NB_SyncItems as SyncItems ON NB_Item.ItemID = SyncItems.ItemId AND SyncItems.SyncType = 0						
                        WHERE
                        (((SyncItems.Synchronized < NB_Item.Modified) OR SyncItems.Synchronized IS NULL)
						OR
						(SyncItems.Synchronized < Comment.DatePosted OR SyncItems.Synchronized < Comment.DateModified))
                        AND NB_Item.Startdate < GETUTCDATE() {(ShouldKeepNewsAfterExpiration() ? "" : "AND NB_Item.Enddate > GETUTCDATE() ")}
                        ORDER BY NB_Item.ItemID DESC";

            return _uow.SqlQuery<int>(sql, NB_SyncType.News).ToList();
        }

        public NB_Item GetNewsItem(int id)
        {
            return _uow.GetRepository<NB_Item>().GetByKey(id);
        }

        public IList<NB_SyncItem> GetSyncItemsForDeletedNews()
        {
            // Notes: Only check 1000 each request, to prevent huge queries
            string sql = @"SELECT TOP 1000 * FROM NB_SyncItems
                        LEFT JOIN NB_Item ON NB_SyncItems.ItemId = NB_Item.ItemID
                        WHERE SyncType = @p0 AND (NB_Item.ItemID IS NULL OR NB_Item.Startdate > GETUTCDATE() " + (ShouldKeepNewsAfterExpiration() ? "" : "OR NB_Item.Enddate < GETUTCDATE()") + ")";

            return _uow.GetRepository<NB_SyncItem>().SqlQuery(sql, NB_SyncType.News).ToList();
        }

        private bool ShouldKeepNewsAfterExpiration()
        {
            // A missing section or KeepNews element yields null, TryParse then fails and keepNews
            // stays false, so expired news is treated as removable.
            var newsKeepElement = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/SharePointSearch")?.Element("KeepNews")?.Value;
            bool.TryParse(newsKeepElement, out bool keepNews);

            return keepNews;
        }

        public IList<NB_SyncItem> GetSyncItems(NB_Item newsItem)
        {
            // Returns every news sync record of the item, since the original and each translation
            // are stored separately.
            return _uow.GetRepository<NB_SyncItem>().Query().Where(x => x.ItemId == newsItem.ItemID && x.SyncType == NB_SyncType.News).ToList();
        }

        public IList<Comment> GetItemComments(int itemId)
        {
            // Filters comments by the item id and by the TargetType and Status values in the
            // query.
            return _uow.GetRepository<Comment>().Query()
                .Where(x => x.TargetType == 1 && x.ComputedNB_ItemId == itemId && x.Status != 2).ToList();
        }
    }
}
