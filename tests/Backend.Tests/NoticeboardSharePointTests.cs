/*
 * Tests mirroring noticeboard channels and news from the database into a SharePoint data store,
 * and the search-center installer, by reading the persisted SharePoint.json state. Each storage
 * test first calls UseNewDatastore, which seeds a fresh site collection and saves it as the data
 * store. Services are then resolved in new Autofac lifetime scopes, so per-scope services are
 * built anew after each change. Dispose removes the DataStore element after every test, and
 * SetTagging rewrites the Noticeboard element. State, Site, Web and Items walk that JSON down to
 * the News list items of the first subweb.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autofac;
using Briretro.BLL.Datastore;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Noticeboard.BLL.SearchSite;
using Noticeboard.BLL.SharePointSync.Data;
using Noticeboard.BLL.SharePointSync.Data.Database;
using Noticeboard.BLL.SharePointSync.Data.SharePoint;
using Noticeboard.BLL.SharePointSync.Data.SharePoint.News;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class NoticeboardSharePointTests : IDisposable
    {
        /// <summary>
        /// Content type id the News content type must carry in the data store web and, as a prefix,
        /// in the News list.
        /// </summary>
        private const string NewsContentTypeId = "0x0100CAC32B6B87CA4EE3810C8BBB24F1875E";
        /// <summary>
        /// Site feature id expected among the search site's features after install, and absent
        /// after uninstall or after a failed install.
        /// </summary>
        private const string PublishingFeature = "f6924d36-2fa8-4f0b-b16d-06b7250180fa";

        /// <summary>
        /// Takes the collection fixture so the shared site runs, but keeps nothing; the helpers
        /// read state from disk.
        /// </summary>
        public NoticeboardSharePointTests(SiteFixture site)
        {
        }

        /// <summary>Leaves no data store saved, as the other tests find it.</summary>
        public void Dispose()
        {
            // The null-conditional calls skip a missing element, so Dispose also works after a
            // test that saved no data store.
            var configurationManager = Ioc.Resolve<IConfigurationManager>();
            var configuration = configurationManager.GetMeldeviaConfiguration(false, true);
            configuration.Root.Element("Briretro")?.Element("DataStore")?.Remove();
            configurationManager.SaveMeldeviaConfiguration(configuration);
        }

        [Fact]
        public void First_use_of_the_storage_creates_the_web_content_type_fields_and_News_list_and_a_second_use_finds_them()
        {
            var path = UseNewDatastore();

            // Two separate scopes: the first use creates the web, content type, fields and list,
            // and the second must find them. The single-web and single-content-type assertions
            // show nothing was created twice.
            using (var scope = Ioc.Container.BeginLifetimeScope())
            {
                Assert.Equal("News", scope.Resolve<INoticeboardDatastore>().List.EnsureProperty(x => x.Title));
            }
            using (var scope = Ioc.Container.BeginLifetimeScope())
            {
                Assert.Equal("News", scope.Resolve<INoticeboardDatastore>().List.EnsureProperty(x => x.Title));
            }

            var web = (JObject)Assert.Single(Web(path)["webs"]);
            Assert.Equal(path + "/Noticeboard", (string)web["serverRelativeUrl"]);
            var contentType = Assert.Single(web["contentTypes"], x => (string)x["id"] == NewsContentTypeId);
            // Eight fields sorted by internal name, each linked into the content type.
            Assert.Equal(new[] { "W365_NoticeboardAuthor", "W365_NoticeboardChannels", "W365_NoticeboardComments", "W365_NoticeboardContent", "W365_NoticeboardHeading", "W365_NoticeboardId", "W365_NoticeboardLanguageCode", "W365_NoticeboardStartdate" },
                web["fields"].Select(x => (string)x["internalName"]).OrderBy(x => x));
            Assert.Equal(8, contentType["fieldLinks"].Count());
            var list = Assert.Single(web["lists"], x => (string)x["title"] == "News");
            // The News list allows folders, one per channel, and has its own permissions.
            Assert.True((bool)list["enableFolderCreation"] && (bool)list["hasUniqueRoleAssignments"]);
            Assert.Contains(list["contentTypes"], x => ((string)x["id"]).StartsWith(NewsContentTypeId));
            Assert.Contains(list["fields"], x => (string)x["internalName"] == "W365_NoticeboardLanguageCode");
        }

        [Fact]
        public void Channels_are_mirrored_into_folders_with_their_titles_and_rights_moved_and_removed()
        {
            var path = UseNewDatastore();
            // Principals for two users are ensured first, so their PrincipalIDs exist for the
            // channel rights.
            var adele = Principal("adele");
            var megan = Principal("megan");
            int parentId, childId, otherParentId;
            using (var db = new MeldeviaContainer())
            {
                var parent = db.NB_Channel.Add(new NB_Channel { Name = "Company", Modified = DateTime.Now });
                var otherParent = db.NB_Channel.Add(new NB_Channel { Name = "Projects", Modified = DateTime.Now });
                // The child sits under "Company" with broken inheritance, one read-write right and
                // one administrator right.
                var child = db.NB_Channel.Add(new NB_Channel { Name = "Board", NB_ChannelParent = parent, BreakRightsInherit = true, Modified = DateTime.Now });
                child.NB_ChannelRights.Add(new NB_ChannelRights { PrincipalID = adele.PrincipalID, Level = RightLevel.ReadWrite });
                child.NB_ChannelRights.Add(new NB_ChannelRights { PrincipalID = megan.PrincipalID, Level = RightLevel.Administrator });
                db.SaveChanges();
                (parentId, childId, otherParentId) = (parent.ChannelID, child.ChannelID, otherParent.ChannelID);
            }

            StoredInSharePointResult parentResult, childResult, otherParentResult, movedResult;
            using (var scope = Ioc.Container.BeginLifetimeScope())
            {
                var storage = scope.Resolve<ISharePointStorageChannels>();
                var channels = scope.Resolve<ISyncChannelsDatabaseService>().GetChannelsToSync();
                // The child is stored before its parent; the state read afterwards still files it
                // in a folder named after the parent's id.
                childResult = storage.Add(channels.Single(x => x.ChannelID == childId));
                parentResult = storage.Add(channels.Single(x => x.ChannelID == parentId));
                otherParentResult = storage.Add(channels.Single(x => x.ChannelID == otherParentId));
            }
            // Folders are named by channel id and carry the channel name as Title.
            var folders = Items(path);
            var parentFolder = folders.Single(x => (string)x["name"] == parentId.ToString());
            var childFolder = folders.Single(x => (string)x["name"] == childId.ToString());
            using (var db = new MeldeviaContainer())
            {
                // Moving the child to another parent in the database, then calling Update with the
                // stored item id, keeps the same item and moves it into the new parent's folder.
                db.NB_Channel.Find(childId).ParentID = otherParentId;
                db.SaveChanges();
                using (var scope = Ioc.Container.BeginLifetimeScope())
                {
                    movedResult = scope.Resolve<ISharePointStorageChannels>().Update(childResult.SharePointItemId, db.NB_Channel.Find(childId));
                }
            }
            var moved = Items(path).Single(x => (string)x["name"] == childId.ToString());

            Assert.All(new[] { parentResult, childResult, otherParentResult, movedResult }, x => Assert.Equal(StoredInSharePointResultAction.Success, x.ActionResult));
            Assert.Equal(((int)parentFolder["id"], (int)childFolder["id"]), (parentResult.SharePointItemId, childResult.SharePointItemId));
            Assert.Equal(("Company", "", false), ((string)parentFolder["values"]["Title"], (string)parentFolder["folder"], (bool)parentFolder["hasUniqueRoleAssignments"]));
            Assert.Equal(("Board", parentId.ToString(), true), ((string)childFolder["values"]["Title"], (string)childFolder["folder"], (bool)childFolder["hasUniqueRoleAssignments"]));
            // The child folder has a single role assignment, belonging to the read-write user,
            // with one role definition id as asserted.
            var assignment = Assert.Single(childFolder["roleAssignments"]);
            Assert.Equal("i:0#.f|membership|adele@meldevia.onmicrosoft.com", (string)Site(path)["users"].Single(x => (int)x["id"] == (int)assignment["principalId"])["loginName"]);
            Assert.Equal(1073741826, (int)Assert.Single(assignment["roleDefinitionIds"]));
            Assert.Equal((childResult.SharePointItemId, otherParentId.ToString()), (movedResult.SharePointItemId, (string)moved["folder"]));

            using (var scope = Ioc.Container.BeginLifetimeScope())
            {
                // Remove deletes only that channel's folder; RemoveAll then deletes the whole News
                // list.
                scope.Resolve<ISharePointStorageChannels>().Remove(childResult.SharePointItemId);
            }
            Assert.DoesNotContain(Items(path), x => (string)x["name"] == childId.ToString());
            using (var scope = Ioc.Container.BeginLifetimeScope())
            {
                scope.Resolve<ISharePointStorageChannels>().RemoveAll();
            }
            Assert.DoesNotContain(Web(path)["webs"][0]["lists"], x => (string)x["title"] == "News");
        }

        [Fact]
        public void News_are_mirrored_into_list_items_per_channel_and_translation_with_comments_and_tags_and_replaced_on_update()
        {
            var path = UseNewDatastore();
            var termId = Guid.NewGuid();
            int itemId, undatedId;
            using (var db = new MeldeviaContainer())
            {
                // The item is in two channels, with a "da" translation holding only a heading and
                // a "de" entry with no values.
                var channels = new[] { "Sales", "Staff" }.Select(x => db.NB_Channel.Add(new NB_Channel { Name = x, Modified = DateTime.Now })).ToList();
                var now = DateTimeOffset.UtcNow;
                var item = db.NB_Item.Add(new NB_Item
                {
                    Heading = "Record year", Content = "<p>Thanks all</p>", NB_AuthorID = Principal("adele").PrincipalID, Created = now, Modified = now,
                    Startdate = now.AddDays(-1), Enddate = now.AddDays(7), NB_Channel = channels,
                    TranslatedValues = "[{\"LanguageCode\":\"da\",\"TranslatedValues\":{\"heading\":\"Rekordår\"}},{\"LanguageCode\":\"de\",\"TranslatedValues\":{}}]"
                });
                // Created set to DateTimeOffset.MinValue makes storage return an error result
                // containing "missing created timestamp" instead of an item.
                var undatedItem = db.NB_Item.Add(new NB_Item { Heading = "Undated", NB_AuthorID = 1, Created = DateTimeOffset.MinValue, Startdate = now, Enddate = now, NB_Channel = channels.Take(1).ToList() });
                db.SaveChanges();
                // The status 1 comment appears in the Comments field; the status 2 comment does
                // not.
                db.Comment.Add(new Comment { Content = "Well done", TargetType = 1, ComputedNB_ItemId = item.ItemID, Status = 1, DatePosted = DateTime.Now });
                db.Comment.Add(new Comment { Content = "Removed", TargetType = 1, ComputedNB_ItemId = item.ItemID, Status = 2, DatePosted = DateTime.Now });
                db.SaveChanges();
                // Tags are written with raw SQL; while tagging is on, every stored item gets the
                // taxonomy value "-1;#Results|" followed by the term id.
                db.Database.ExecuteSqlCommand("INSERT INTO NB_Tags (TermId, Labels, TermSetId) VALUES (@p0, @p1, @p2)", termId.ToString(), "[{\"Value\":\"Results\"}]", Guid.NewGuid().ToString());
                db.Database.ExecuteSqlCommand("INSERT INTO NB_Item_Tags (NB_Item_ItemID, NB_Tags_TermId) VALUES (@p0, @p1)", item.ItemID, termId.ToString());
                (itemId, undatedId) = (item.ItemID, undatedItem.ItemID);
            }
            // Tagging is on for the add and off for the update, so the update shows the tag value
            // cleared.
            SetTagging(true);

            List<StoredInSharePointResult> added, undated, updated;
            using (var scope = Ioc.Container.BeginLifetimeScope())
            {
                var news = scope.Resolve<ISyncNewsDatabaseService>();
                // The channels are stored first, so their folders exist when the news items are
                // added into them.
                foreach (var channel in news.GetNewsItem(itemId).NB_Channel)
                {
                    scope.Resolve<ISharePointStorageChannels>().Add(channel);
                }
                added = scope.Resolve<ISharePointStorageNews>().Add(news.GetNewsItem(itemId)).ToList();
                undated = scope.Resolve<ISharePointStorageNews>().Add(news.GetNewsItem(undatedId)).ToList();
            }
            var addedItems = Items(path).Where(x => x["values"]["W365_NoticeboardId"] != null).ToList();
            SetTagging(false);
            using (var scope = Ioc.Container.BeginLifetimeScope())
            {
                updated = scope.Resolve<ISharePointStorageNews>().Update(added.Select(x => x.SharePointItemId), scope.Resolve<ISyncNewsDatabaseService>().GetNewsItem(itemId)).ToList();
            }
            var updatedItems = Items(path).Where(x => x["values"]["W365_NoticeboardId"] != null).ToList();

            // Four successes, matching four stored items across two distinct folders: the item
            // lands in both channel folders, with the original and the "da" version checked here.
            Assert.Equal(4, added.Count(x => x.ActionResult == StoredInSharePointResultAction.Success));
            Assert.Equal(added.Select(x => x.SharePointItemId).OrderBy(x => x), addedItems.Select(x => (int)x["id"]).OrderBy(x => x));
            // The original carries no language code. The "da" version takes its translated heading
            // as Title and heading and keeps the original content.
            var original = addedItems.First(x => x["values"]["W365_NoticeboardLanguageCode"] == null).Value<JObject>("values");
            var translated = addedItems.First(x => (string)x["values"]["W365_NoticeboardLanguageCode"] == "da").Value<JObject>("values");
            Assert.Equal(("Record year", itemId, "Sales, Staff", "<p>Thanks all</p>", "Well done"), ((string)original["W365_NoticeboardHeading"], (int)original["W365_NoticeboardId"],
                (string)original["W365_NoticeboardChannels"], (string)original["W365_NoticeboardContent"], (string)original["W365_NoticeboardComments"]));
            Assert.Equal(("Rekordår", "Rekordår", "<p>Thanks all</p>"), ((string)translated["Title"], (string)translated["W365_NoticeboardHeading"], (string)translated["W365_NoticeboardContent"]));
            Assert.Equal("adele@meldevia.onmicrosoft.com", (string)original["W365_NoticeboardAuthor"]["email"]);
            Assert.All(addedItems, x => Assert.Equal("-1;#Results|" + termId, (string)x["values"]["W365_NoticeboardTags"]));
            Assert.Equal(2, addedItems.Select(x => (string)x["folder"]).Distinct().Count());
            Assert.Contains("missing created timestamp", Assert.Single(undated, x => x.ActionResult == StoredInSharePointResultAction.Error).Message);
            // Update marks every earlier item Deleted and stores replacements. The Deleted ids
            // equal the added ids, and the Success ids equal the items now present.
            Assert.Equal(added.Select(x => x.SharePointItemId).OrderBy(x => x), updated.Where(x => x.ActionResult == StoredInSharePointResultAction.Deleted).Select(x => x.SharePointItemId).OrderBy(x => x));
            Assert.Equal(updated.Where(x => x.ActionResult == StoredInSharePointResultAction.Success).Select(x => x.SharePointItemId).OrderBy(x => x), updatedItems.Select(x => (int)x["id"]).OrderBy(x => x));
            Assert.Equal(4, updatedItems.Count);
            Assert.All(updatedItems, x => Assert.Null(x["values"]["W365_NoticeboardTags"]));
        }

        [Fact]
        public void Search_site_installer_sets_up_the_search_center_rolls_back_when_an_action_fails_and_uninstall_removes_it()
        {
            // The search-center site is created through the tenant admin API at a random path, so
            // runs do not collide.
            var path = "/sites/search" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var options = new SearchSiteOptions { searchCenterUrl = "https://meldevia.sharepoint.localhost" + path, searchResultRedirectUrl = "https://meldevia.sharepoint.localhost/SitePages/News.aspx" };
            using (var admin = Ioc.Resolve<ISharepointContextFactory>().GetAppOnlyAdminClientContext())
            {
                new Tenant(admin).CreateSite(new SiteCreationProperties { Url = options.searchCenterUrl, Owner = "megan@meldevia.onmicrosoft.com", Title = "Search", Template = "SRCHCEN#0" });
                admin.ExecuteQueryRetry();
            }
            // The second data store's seeded root web has no lists, so the install against it
            // fails with "File Not Found." and leaves the publishing feature off there.
            var withoutGallery = UseNewDatastore();
            JObject installed, configurations;
            // Install and Uninstall run inside a signed-in request carrying SPHostUrl and a bearer
            // token.
            using (new SignedInRequest("https://meldevia.sharepoint.localhost/?SPHostUrl=https://meldevia.sharepoint.localhost/", "Authorization: Bearer " + SignedInRequest.Token("adele@meldevia.onmicrosoft.com")))
            {
                Ioc.Resolve<SearchSiteInstaller>().Install(options);
                installed = Site(path);
                configurations = (JObject)State()["searchConfigurations"];
                Assert.Equal("File Not Found.", Assert.Throws<ServerException>(() => Ioc.Resolve<SearchSiteInstaller>().Install(new SearchSiteOptions { searchCenterUrl = "https://meldevia.sharepoint.localhost" + withoutGallery })).Message);
                Ioc.Resolve<SearchSiteInstaller>().Uninstall(options);
            }
            var uninstalled = Site(path);

            Assert.Contains(PublishingFeature, installed["features"].Values<string>());
            // Two display templates are uploaded under Display Templates/Search as version 1.0.
            var templates = installed["rootWeb"]["lists"].Single(x => (string)x["url"] == "_catalogs/masterpage")["items"].Where(x => (string)x["folder"] == "Display Templates/Search");
            Assert.Equal(new[] { "Item_NoticeboardAppModel.html|1.0", "Item_NoticeboardAppModel_HoverPanel.html|1.0" },
                templates.Select(x => (string)x["name"] + "|" + x["file"]["majorVersion"] + "." + x["file"]["minorVersion"]).OrderBy(x => x));
            Assert.Equal("var briretro_noticeboard_display_item_path = 'https://meldevia.sharepoint.localhost/SitePages/News.aspx';",
                (string)installed["rootWeb"]["userCustomActions"].Single(x => (string)x["name"] == "Meldevia.NoticeboardItemResultRedirectUrl")["scriptBlock"]);
            Assert.Contains("Item_NoticeboardAppModel", (string)configurations[options.searchCenterUrl]);
            // The search configuration is stored for the search center and at tenant level
            // (SPSiteSubscription) with the same content; uninstall clears both.
            Assert.Equal((string)configurations[options.searchCenterUrl], (string)configurations["SPSiteSubscription"]);
            Assert.DoesNotContain(PublishingFeature, Site(withoutGallery)["features"].Values<string>());
            Assert.DoesNotContain(PublishingFeature, uninstalled["features"].Values<string>());
            Assert.DoesNotContain(uninstalled["rootWeb"]["lists"].Single(x => (string)x["url"] == "_catalogs/masterpage")["items"], x => ((string)x["name"]).EndsWith(".html"));
            Assert.Empty(uninstalled["rootWeb"]["userCustomActions"]);
            Assert.Null(State()["searchConfigurations"][options.searchCenterUrl]);
            Assert.Null(State()["searchConfigurations"]["SPSiteSubscription"]);
        }

        /// <summary>
        /// Replaces the whole Noticeboard element and writes new random term store and term set ids
        /// on each call.
        /// </summary>
        private static void SetTagging(bool enabled)
        {
            var configurationManager = Ioc.Resolve<IConfigurationManager>();
            var configuration = configurationManager.GetMeldeviaConfiguration(false, true);
            configuration.Root.Elements("Noticeboard").Remove();
            configuration.Root.Add(new XElement("Noticeboard", new XElement("TaggingFeature", new XElement("tagsEnabled", enabled),
                new XElement("selectedTermSet", new XElement("termStoreId", Guid.NewGuid()), new XElement("termSetId", Guid.NewGuid())))));
            configurationManager.SaveMeldeviaConfiguration(configuration);
        }

        private static PrincipalDto Principal(string name)
        {
            // Looks up the principal by the user's claims login name.
            return Ioc.Resolve<PrincipalManager>().EnsurePrincipal(new PrincipalDto { LoginName = "i:0#.f|membership|" + name + "@meldevia.onmicrosoft.com", Type = PrincipalType.User });
        }

        /// <summary>The items of the data store's News list.</summary>
        private static JArray Items(string path)
        {
            // Index 0 is the data store's first subweb, where the News list lives.
            return (JArray)Web(path)["webs"][0]["lists"].Single(x => (string)x["title"] == "News")["items"];
        }

        /// <summary>Seeds a new site collection and makes it the Meldevia data store; returns its server-relative path.</summary>
        private static string UseNewDatastore()
        {
            var path = "/sites/data" + Guid.NewGuid().ToString("N").Substring(0, 8);
            SiteFixture.SeedSharePoint(state => ((JArray)state["sites"]).Add(new JObject
            {
                ["url"] = "https://meldevia.sharepoint.localhost" + path,
                ["owner"] = "megan@meldevia.onmicrosoft.com",
                ["rootWeb"] = new JObject { ["title"] = "Meldevia data" }
            }));
            // Saves the new site as the data store, with the second user as owner.
            Ioc.Resolve<IDatastoreConfiguration>().SaveNewUrl("https://meldevia.sharepoint.localhost" + path, "megan@meldevia.onmicrosoft.com");
            return path;
        }

        private static JObject State()
        {
            // Reads the state file from DataDirectory on each call, so assertions see writes made
            // by the code under test.
            return JObject.Parse(System.IO.File.ReadAllText(Path.Combine((string)AppDomain.CurrentDomain.GetData("DataDirectory"), "SharePoint.json")));
        }

        /// <summary>The stand-in's stored site at the path.</summary>
        private static JObject Site(string path)
        {
            // Matches by URL suffix because tests hold server-relative paths.
            return (JObject)State()["sites"].Single(x => ((string)x["url"]).EndsWith(path));
        }

        private static JObject Web(string path)
        {
            return (JObject)Site(path)["rootWeb"];
        }
    }
}
