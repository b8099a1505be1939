/*
 * Creates the SharePoint list items for one news item: one for the original text and one more for
 * each translation that has a heading or content. Each item is saved, then given taxonomy tags
 * from the local NB_Tags tables and saved again before it is yielded. Add is an iterator, so
 * nothing is sent to SharePoint until the caller enumerates it, and stopping early skips the
 * remaining translations. Author resolution, comment text and channel names are computed once and
 * shared by all items of the news.
 */
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Noticeboard.BLL.SharePointSync.Data.Database;
using Noticeboard.BLL.V3.Features;
using Noticeboard.BLL.V3.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.XPath;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;

namespace Noticeboard.BLL.SharePointSync.Data.SharePoint.Api.News
{
    public class AddNews
    {
        private readonly INoticeboardDatastore _noticeboardDatastore;
        private readonly ISyncNewsDatabaseService _syncNewsDatabaseService;
        private readonly GetItems getItems;
        private readonly ILogger logger;
        private readonly IConfigurationManager _configurationManager;

        public AddNews(INoticeboardDatastore noticeboardDatastore, ISyncNewsDatabaseService syncNewsDatabaseService, GetItems getItems, ILogger logger, IConfigurationManager configurationManager)
        {
            _noticeboardDatastore = noticeboardDatastore;
            _syncNewsDatabaseService = syncNewsDatabaseService;
            this.getItems = getItems;
            this.logger = logger;
            _configurationManager = configurationManager;
        }

        internal IEnumerable<ListItem> Add(string folderUrl, NB_Item newsItem)
        {
            // The content type is found by its id prefix; if the list has none, contentType is
            // null and the assignment of ContentTypeId throws.
            var contentType = _noticeboardDatastore.List.EnsureProperty(l => l.ContentTypes).FirstOrDefault(x => x.Id.StringValue.StartsWith("0x0100CAC32B6B87CA4EE3810C8BBB24F1875E"));
            User authorUser = null;

            // Only authors with PrincipalID above 1 are resolved; otherwise authorUser stays null
            // and the author and editor fields are set to null.
            if (newsItem.NB_Author.PrincipalID > 1)
            {
                try
                {
                    // EnsureUser is only queued, so the round trip is needed to surface a failure
                    // inside the try.
                    authorUser = _noticeboardDatastore.List.ParentWeb.EnsureUser(newsItem.NB_Author.LoginName);
                    _noticeboardDatastore.Context.ExecuteQueryRetry();
                }
                catch
                {
                    // If the login cannot be resolved, the item is attributed to the app context's
                    // current user.
                    authorUser = _noticeboardDatastore.List.ParentWeb.CurrentUser;
                }
            }

            // Checked before any list item is created, so a missing timestamp leaves nothing
            // half-written in SharePoint.
            if (newsItem.Created == DateTimeOffset.MinValue)
            {
                throw new Exception($"NB Item {newsItem.ItemID}: '{newsItem.Heading}' is missing created timestamp");
            }

            var rootFolder = _noticeboardDatastore.List.RootFolder.EnsureProperty(rf => rf.ServerRelativeUrl);
            // The folder path is relative to the list root, e.g. root "/Lists/News" and folderUrl
            // "a/b" give "/Lists/News/a/b".
            var fullFolderUrl = rootFolder + "/" + folderUrl;

            var comments = _syncNewsDatabaseService.GetItemComments(newsItem.ItemID);
            var commentsConcatenated = "";
            // Aggregate without a seed throws on an empty sequence, hence the Any check; comments
            // "Hi" and "Thanks" give "Hi Thanks".
            if (comments != null && comments.Any())
                commentsConcatenated = comments.Select(c => c.Content).Aggregate((a, b) => a + " " + b);

            var newItem = new ListItemCreationInformation();
            newItem.FolderUrl = fullFolderUrl;
            var item = _noticeboardDatastore.List.AddItem(newItem);
            item["ContentTypeId"] = contentType.Id;
            item["Title"] = newsItem.Heading;
            item["W365_NoticeboardHeading"] = newsItem.Heading;
            item["W365_NoticeboardId"] = newsItem.ItemID;
            item["W365_NoticeboardStartdate"] = newsItem.Startdate.UtcDateTime;
            item["W365_NoticeboardAuthor"] = authorUser;
            // Channel names are joined with ", ", e.g. "HR" and "IT" give "HR, IT"; a news item
            // with no channels makes this Aggregate throw.
            item["W365_NoticeboardChannels"] = newsItem.NB_Channel.Select(x => x.Name).Aggregate((a, b) => a + ", " + b);
            item["W365_NoticeboardContent"] = newsItem.Content;
            item["W365_NoticeboardComments"] = commentsConcatenated;
            item["Author"] = authorUser;
            item["Editor"] = authorUser;
            item["Created"] = newsItem.Created.UtcDateTime;
            item["Modified"] = newsItem.Modified.UtcDateTime;
            item.Update();
            // The first round trip creates the item on the server; tags are applied only after it
            // exists and are saved by a second update and round trip.
            _noticeboardDatastore.Context.ExecuteQueryRetry();
            AddTags(item, newsItem.ItemID);
            item.Update();
            _noticeboardDatastore.Context.ExecuteQueryRetry();

            // The item is yielded only after both saves, so the caller receives a persisted item.
            yield return item;

            if (!string.IsNullOrEmpty(newsItem.TranslatedValues))
            {
                // Each translation becomes a separate list item in the same folder; a missing
                // heading or content key falls back to the original text.
                var translations = JsonConvert.DeserializeObject<List<Translation>>(newsItem.TranslatedValues);
                foreach (var translation in translations)
                {
                    if (translation.TranslatedValues.ContainsKey("heading") || translation.TranslatedValues.ContainsKey("content"))
                    {
                        item = _noticeboardDatastore.List.AddItem(newItem);
                        item["ContentTypeId"] = contentType.Id;
                        item["Title"] = translation.TranslatedValues.ContainsKey("heading") ? translation.TranslatedValues["heading"] : newsItem.Heading;
                        item["W365_NoticeboardHeading"] = translation.TranslatedValues.ContainsKey("heading") ? translation.TranslatedValues["heading"] : newsItem.Heading;
                        item["W365_NoticeboardId"] = newsItem.ItemID;
                        item["W365_NoticeboardStartdate"] = newsItem.Startdate.UtcDateTime;
                        item["W365_NoticeboardAuthor"] = authorUser;
                        item["W365_NoticeboardChannels"] = newsItem.NB_Channel.Select(x => x.Name).Aggregate((a, b) => a + ", " + b);
                        item["W365_NoticeboardContent"] = translation.TranslatedValues.ContainsKey("content") ? translation.TranslatedValues["content"] : newsItem.Content;
                        item["W365_NoticeboardComments"] = commentsConcatenated;
                        // Only translated items get a language code; the original item leaves this
                        // field unset.
                        item["W365_NoticeboardLanguageCode"] = translation.LanguageCode;
                        item["Author"] = authorUser;
                        item["Editor"] = authorUser;
                        item["Created"] = newsItem.Created.UtcDateTime;
                        item["Modified"] = newsItem.Modified.UtcDateTime;
                        item.Update();
                        _noticeboardDatastore.Context.ExecuteQueryRetry();
                        AddTags(item, newsItem.ItemID);
                        item.Update();
                        _noticeboardDatastore.Context.ExecuteQueryRetry();

                        yield return item;
                    }
                }
            }
        }

        private void AddTags(ListItem item, int itemId)
        {
            // The configuration is read again on each call. Convert.ToBoolean and Guid.Parse throw
            // on values they cannot parse, and these reads are outside the try, so such errors
            // reach the caller of Add.
            var tagsEnabled = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/TaggingFeature/tagsEnabled")?.Value != null
                              && Convert.ToBoolean(_configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/TaggingFeature/tagsEnabled").Value);
            var termStoreId = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/TaggingFeature/selectedTermSet/termStoreId")?.Value == null
                ? Guid.Empty
                : Guid.Parse(_configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/TaggingFeature/selectedTermSet/termStoreId").Value);
            var termSetId = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/TaggingFeature/selectedTermSet/termSetId")?.Value == null
                ? Guid.Empty
                : Guid.Parse(_configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/TaggingFeature/selectedTermSet/termSetId").Value);

            // Tagging is skipped unless it is enabled and both the term store and term set ids are
            // present and non-empty.
            if (!tagsEnabled || termStoreId == Guid.Empty || termSetId == Guid.Empty)
            {
                return;
            }

            try
            {
                List<Tag> tags = GetItemTags(itemId);
                // Each tag is written to the taxonomy field with the fixed id, using the value of
                // its first label.
                item.SetTaxonomyFieldValues(Guid.Parse("27ECEAF8-0407-47F0-8D68-118FB1A07C3D"),
                    tags.Select(t => new KeyValuePair<Guid, string>(t.Id, t.Labels.First().Value)), false);
            }
            catch (Exception e)
            {
                // Tag errors are logged and not rethrown, so the item is still saved, only without
                // tags.
                logger.Error($"Error syncing tags for item {itemId}", e);
            }
        }

        private List<Tag> GetItemTags(int itemId)
        {
            var tags = new List<Tag>();

            // The item id is passed as a command parameter, and the three columns are read below
            // by position in this select order.
            string sql = @"SELECT T.TermId, T.Labels, T.TermSetId
                            FROM NB_Tags T
	                            INNER JOIN NB_Item_Tags IT ON T.TermId = IT.NB_Tags_TermId
                            WHERE IT.NB_Item_ItemID = @itemId";

            using (var db = new MeldeviaContainer())
            {
                var command = db.Database.Connection.CreateCommand();
                command.Connection.Open();
                command.CommandText = sql;
                var parameter = command.CreateParameter();
                parameter.ParameterName = "itemId";
                parameter.Value = itemId;
                command.Parameters.Add(parameter);
                var result = command.ExecuteReader();
                while (result.Read())
                {
                    tags.Add(new Tag()
                    {
                        Id = result.GetGuid(0),
                        Labels = JsonConvert.DeserializeObject<List<TagLabel>>(result.GetString(1)),
                        TermSetId = result.GetGuid(2)
                    });
                }
                command.Connection.Close();
            }

            return tags;
        }
    }
}
