/*
 * Integration tests for the noticeboard backend, run against the shared site fixture and its
 * database. Each test seeds rows through short-lived MeldeviaContainer contexts or the AddChannel
 * and AddNews helpers, drives a resolved service, then opens a fresh context or service to check
 * what was stored. The sync tests depend on timing: Result stamps each sync one minute after now,
 * so newly created rows count as synced unless a later change or comment passes that stamp.
 * SetKeepNews rewrites stored configuration, so its caller restores the default before asserting.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Briretro.BLL.Context;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using GUI.Web;
using Noticeboard.BLL.SharePointSync.Data;
using Noticeboard.BLL.SharePointSync.Data.Database;
using Noticeboard.BLL.SiteTemplateActions;
using Noticeboard.IL;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Tests in the Site collection share one SiteFixture and do not run in parallel with each
    /// other, which matters because they share database rows and configuration.
    /// </summary>
    [Collection("Site")]
    public class NoticeboardTests
    {
        /// <summary>
        /// Taking the fixture makes xUnit build the shared site before any test here runs; nothing
        /// is kept from it.
        /// </summary>
        public NoticeboardTests(SiteFixture site)
        {
        }

        [Fact]
        public void Creator_makes_a_view_whose_channels_are_visible_with_the_default_principal_as_mandatory()
        {
            // The creator and the context data are both resolved while this signed-in request is
            // open, so the viewId item is read from the request that Create ran in.
            using (new SignedInRequest("http://127.0.0.1:8080/"))
            {
                // Channel names are joined by "#!" with a trailing separator; the assertions
                // expect exactly News and Events, so the empty tail adds no channel.
                var viewId = Ioc.Resolve<INoticeboardCreator>().Create(null, "News#!Events#!", 0);

                Assert.Equal(viewId, Ioc.Resolve<IContextData>().GetContextItem("viewId"));
                using (var db = new MeldeviaContainer())
                {
                    var channelSetId = db.NB_View.Single(x => x.ViewID == viewId).ChannelSetID;
                    var channelIds = db.NB_ChannelSetChannel.Where(x => x.ChannelSetID == channelSetId && x.Visible).Select(x => x.ChannelID).ToList();
                    // Ordering by ChannelID checks that the channels are created in the order they
                    // appear in the name list.
                    var channels = db.NB_Channel.Where(x => channelIds.Contains(x.ChannelID)).OrderBy(x => x.ChannelID).ToList();
                    Assert.Equal(new[] { "News", "Events" }, channels.Select(x => x.Name));
                    Assert.All(channels, x => Assert.True(x.BreakRightsInherit && x.CanContainItems && x.ParentID == null && x.NB_ContentType.Any()));
                    // Every visible channel of the set needs a mandatory row for principal 1, and
                    // the set has no such row for any other channel; both sides are sorted so row
                    // order does not matter.
                    Assert.Equal(channelIds.OrderBy(x => x), db.NB_ChannelSetMandatoryPrincipal.Where(x => x.ChannelSetID == channelSetId && x.PrincipalID == 1).Select(x => x.ChannelID).OrderBy(x => x));
                }
            }
        }

        [Fact]
        public void Roles_update_of_a_web_replaces_the_rights_of_the_channels_that_target_it()
        {
            // Only the first channel targets this web; the second targets a random web and is the
            // control that RolesUpdated must leave alone.
            var webId = Guid.NewGuid();
            var targeted = AddChannel("Project", webId: webId);
            var other = AddChannel("Other", webId: Guid.NewGuid());
            var principals = new[] { "adele", "megan", "alex" }.Select(x => Ioc.Resolve<PrincipalManager>().EnsurePrincipal(new PrincipalDto { LoginName = "i:0#.f|membership|" + x + "@meldevia.onmicrosoft.com", Type = PrincipalType.User })).ToList();
            using (var db = new MeldeviaContainer())
            {
                // alex gets Administrator on both channels up front, and the update should drop it
                // only on the channel that targets webId.
                db.NB_ChannelRights.Add(new NB_ChannelRights { ChannelID = targeted.ChannelID, PrincipalID = principals[2].PrincipalID, Level = RightLevel.Administrator });
                db.NB_ChannelRights.Add(new NB_ChannelRights { ChannelID = other.ChannelID, PrincipalID = principals[2].PrincipalID, Level = RightLevel.Administrator });
                db.SaveChanges();
            }

            // RolesUpdated runs inside a fresh lifetime scope with the application started on it;
            // both are disposed when the block ends.
            using (var scope = Ioc.Container.BeginLifetimeScope())
            using (Global.Start(scope))
            {
                // adele and megan are passed as the second argument and megan alone as the third.
                // The expected rows show the second maps to ReadItem and the third to
                // Administrator, so megan ends with two rows, one per level.
                Ioc.Resolve<BusinessAppIntegration>().RolesUpdated(webId, principals.Take(2), principals.Skip(1).Take(1));
            }

            using (var db = new MeldeviaContainer())
            {
                var rights = db.NB_ChannelRights.Where(x => x.ChannelID == targeted.ChannelID).ToList();
                // Tuples compare by PrincipalID and then Level, so sorting both sides makes the
                // check independent of row order.
                Assert.Equal(new[] { (principals[0].PrincipalID, RightLevel.ReadItem), (principals[1].PrincipalID, RightLevel.ReadItem), (principals[1].PrincipalID, RightLevel.Administrator) }.OrderBy(x => x),
                    rights.Select(x => (x.PrincipalID, x.Level)).OrderBy(x => x));
                // Single also proves that the untargeted channel still has exactly one right.
                Assert.Equal(principals[2].PrincipalID, db.NB_ChannelRights.Single(x => x.ChannelID == other.ChannelID).PrincipalID);
            }
        }

        [Fact]
        public void Sync_state_selects_channels_never_synced_or_changed_since_and_deleted_ones()
        {
            // The four channels cover each selection case: synced after its last change, synced
            // before a later change, synced and then deleted, and never synced.
            var service = Ioc.Resolve<ISyncChannelsDatabaseService>();
            var synced = AddChannel("Synced");
            var changed = AddChannel("Changed");
            var deleted = AddChannel("Deleted");
            var never = AddChannel("Never");
            service.StoreSyncInformations(NB_SyncType.Channel, synced.ChannelID, Result(9001));
            // A sync time five minutes back is earlier than the Modified stamp that AddChannel
            // set, so the channel counts as changed since its sync.
            service.StoreSyncInformations(NB_SyncType.Channel, changed.ChannelID, Result(9002, DateTime.Now.AddMinutes(-5)));
            service.StoreSyncInformations(NB_SyncType.Channel, deleted.ChannelID, Result(9003));
            // The synced channel is stored a second time, and the test later still reads a single
            // destination of 9001 for it.
            service.StoreSyncInformations(NB_SyncType.Channel, synced.ChannelID, Result(9001));
            using (var db = new MeldeviaContainer())
            {
                // Deleting the channel row leaves its sync item behind, and
                // GetSyncItemsForDeletedChannels reports that item.
                db.NB_Channel.Remove(db.NB_Channel.Find(deleted.ChannelID));
                db.SaveChanges();
            }

            var toSync = service.GetChannelsToSync().Select(x => x.ChannelID).ToList();
            var forDeleted = service.GetSyncItemsForDeletedChannels();

            Assert.Contains(changed.ChannelID, toSync);
            Assert.Contains(never.ChannelID, toSync);
            Assert.DoesNotContain(synced.ChannelID, toSync);
            // The destination id is the SharePoint item id given to Result, kept as a string.
            Assert.Equal("9003", Assert.Single(forDeleted, x => x.ItemId == deleted.ChannelID).DestinationId);
            Assert.Equal("9001", service.GetSyncItem(synced).DestinationId);
            service.RemoveSyncItem(forDeleted.Single(x => x.ItemId == deleted.ChannelID));
            // The removal is checked through a newly resolved service instance.
            Assert.DoesNotContain(Ioc.Resolve<ISyncChannelsDatabaseService>().GetSyncItemsForDeletedChannels(), x => x.ItemId == deleted.ChannelID);
        }

        [Fact]
        public void Sync_state_selects_started_news_changed_or_commented_since_and_ended_ones_only_without_KeepNews()
        {
            var service = Ioc.Resolve<ISyncNewsDatabaseService>();
            var channel = AddChannel("News");
            // Running started a day ago and ends tomorrow; Ended closed yesterday; Future starts
            // tomorrow and ends in two days; Commented runs like Running but gains a comment after
            // its sync.
            var running = AddNews(channel, "Running", DateTimeOffset.UtcNow.AddDays(1));
            var ended = AddNews(channel, "Ended", DateTimeOffset.UtcNow.AddDays(-1));
            var future = AddNews(channel, "Future", DateTimeOffset.UtcNow.AddDays(2), DateTimeOffset.UtcNow.AddDays(1));
            var commented = AddNews(channel, "Commented", DateTimeOffset.UtcNow.AddDays(1));
            service.StoreSyncInformations(NB_SyncType.News, running.ItemID, Result(8001));
            service.StoreSyncInformations(NB_SyncType.News, ended.ItemID, Result(8002));
            // Only three items get sync rows. Future has none but still must not be selected,
            // because it has not started.
            service.StoreSyncInformations(NB_SyncType.News, commented.ItemID, Result(8003));
            using (var db = new MeldeviaContainer())
            {
                // The status 1 comment is posted two minutes ahead, after the one-minute sync
                // stamp, so it marks Commented as changed since its sync; the status 2 comment is
                // expected to be left out of GetItemComments.
                db.Comment.Add(new Comment { Content = "Well said", TargetType = 1, ComputedNB_ItemId = commented.ItemID, Status = 1, DatePosted = DateTime.Now.AddMinutes(2) });
                db.Comment.Add(new Comment { Content = "Removed", TargetType = 1, ComputedNB_ItemId = commented.ItemID, Status = 2, DatePosted = DateTime.Now });
                db.SaveChanges();
            }

            var toSync = service.GetNewsIdsToSync();
            var forDeleted = service.GetSyncItemsForDeletedNews().Select(x => x.ItemId).ToList();
            // KeepNews is on only around this read and is reset before any assertion, so a failing
            // assertion cannot leave it on for other tests; a new service is resolved so that it
            // reads the changed setting.
            SetKeepNews(true);
            var forDeletedKept = Ioc.Resolve<ISyncNewsDatabaseService>().GetSyncItemsForDeletedNews().Select(x => x.ItemId).ToList();
            SetKeepNews(false);

            Assert.Contains(commented.ItemID, toSync);
            Assert.DoesNotContain(running.ItemID, toSync);
            Assert.DoesNotContain(future.ItemID, toSync);
            // The ids to sync come back newest first, in descending id order.
            Assert.Equal(toSync.OrderByDescending(x => x), toSync);
            Assert.Contains(ended.ItemID, forDeleted);
            Assert.DoesNotContain(running.ItemID, forDeleted);
            // With KeepNews on, ended news is no longer offered for removal.
            Assert.DoesNotContain(ended.ItemID, forDeletedKept);
            Assert.Equal("Well said", Assert.Single(service.GetItemComments(commented.ItemID)).Content);
            Assert.Equal("8001", Assert.Single(service.GetSyncItems(running)).DestinationId);
        }

        [Fact]
        public void Sync_state_takes_as_many_news_per_run_as_the_setting_says_and_all_can_be_removed()
        {
            var channel = AddChannel("Many");
            var items = Enumerable.Range(0, 3).Select(x => AddNews(channel, "Item " + x, DateTimeOffset.UtcNow.AddDays(1))).ToList();
            // The service is built by hand so that TestSettings can cap a run at two news items,
            // while the other dependencies come from the container.
            var service = new SyncNewsDatabaseService(Ioc.Resolve<Briretro.DAL.UnitOfWork.IUnitOfWork>(), Ioc.Resolve<ISyncDatabaseService>(),
                new TestSettings().With("NoticeboardNewsSyncItemsPerRun", "2"), Ioc.Resolve<IConfigurationManager>());

            // All three new items are eligible, but only the two highest ids come back, highest
            // first: items[2] and then items[1].
            Assert.Equal(new[] { items[2].ItemID, items[1].ItemID }, service.GetNewsIdsToSync());
            service.StoreSyncInformations(NB_SyncType.News, items[0].ItemID, Result(7001));
            // All stored sync rows are cleared, including the row just stored for items[0].
            service.RemoveAllSyncItems();
            Assert.Empty(service.GetSyncItems(items[0]));
        }

        /// <summary>
        /// Builds a successful store result. The default sync time is one minute ahead, which is
        /// later than the Modified stamp that the helpers set just before, so the item reads as in
        /// sync. For example, a channel modified at 10:00:00 and synced at 10:01:00 is not picked,
        /// but one synced at 09:55:00 is.
        /// </summary>
        private static StoredInSharePointResult Result(int sharePointItemId, DateTime? syncTime = null)
        {
            return new StoredInSharePointResult { ActionResult = StoredInSharePointResultAction.Success, SharePointItemId = sharePointItemId, SyncTime = syncTime ?? DateTime.Now.AddMinutes(1) };
        }

        /// <summary>
        /// Inserts a channel stamped as modified now. With a web id, PermissionTarget is the Guid
        /// string and the type is Web; without one they are null and 0. The entity is returned
        /// after SaveChanges, so its generated ChannelID is set, but its context is already
        /// disposed.
        /// </summary>
        private static NB_Channel AddChannel(string name, NB_Channel parent = null, Guid? webId = null)
        {
            using (var db = new MeldeviaContainer())
            {
                var channel = new NB_Channel { Name = name, ParentID = parent?.ChannelID, Modified = DateTime.Now, PermissionTarget = webId?.ToString(), PermissionTargetType = webId == null ? 0 : (int)PermissionTargetType.Web };
                db.NB_Channel.Add(channel);
                db.SaveChanges();
                return channel;
            }
        }

        /// <summary>
        /// Inserts a news item by author 1 in one channel. Startdate defaults to a day ago, so the
        /// item is already running unless a later start is given.
        /// </summary>
        private static NB_Item AddNews(NB_Channel channel, string heading, DateTimeOffset enddate, DateTimeOffset? startdate = null)
        {
            using (var db = new MeldeviaContainer())
            {
                var now = DateTimeOffset.UtcNow;
                var item = new NB_Item { Heading = heading, Content = "<p>" + heading + "</p>", NB_AuthorID = 1, Created = now, Modified = now, Startdate = startdate ?? now.AddDays(-1), Enddate = enddate };
                // The channel is loaded again in this context, because the one passed in belongs
                // to a context that has already been disposed.
                item.NB_Channel.Add(db.NB_Channel.Find(channel.ChannelID));
                db.NB_Item.Add(item);
                db.SaveChanges();
                return item;
            }
        }

        /// <summary>
        /// Rewrites the stored configuration so it holds one Noticeboard element with
        /// SharePointSearch/KeepNews set to the given value; removing the existing Noticeboard
        /// elements first stops repeated calls from stacking them.
        /// </summary>
        private static void SetKeepNews(bool keepNews)
        {
            var configurationManager = Ioc.Resolve<IConfigurationManager>();
            var configuration = configurationManager.GetMeldeviaConfiguration(false, true);
            configuration.Root.Elements("Noticeboard").Remove();
            configuration.Root.Add(new XElement("Noticeboard", new XElement("SharePointSearch", new XElement("KeepNews", keepNews))));
            configurationManager.SaveMeldeviaConfiguration(configuration);
        }
    }
}
