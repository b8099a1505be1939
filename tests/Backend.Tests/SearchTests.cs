/*
 * Tests ISearchManager's people, user and content searches against users and a news site added to
 * the shared SharePoint state. xUnit constructs the class once per test, so a static flag makes
 * seeding happen only once per run. Each test runs inside a signed-in request with a user
 * ClientContext. One test rewrites the stored people-permission configuration and restores it in
 * finally; another edits a display name to tell cached results from uncached ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects.Search;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class SearchTests
    {
        private const string Site = "https://meldevia.sharepoint.localhost/";
        private const string Domain = "@meldevia.onmicrosoft.com";
        private static readonly string[] PersonProperties = { "PreferredName", "AccountName", "Department" };
        /// <summary>
        /// Static because each test gets a new instance; without the flag every test would add the
        /// users and the site again.
        /// </summary>
        private static bool _seeded;

        public SearchTests(SiteFixture site)
        {
            if (!_seeded)
            {
                SiteFixture.SeedSharePoint(Seed);
                _seeded = true;
            }
        }

        private static void Seed(JObject state)
        {
            // Hire dates are relative to today, so date-window queries behave the same whenever
            // the tests run; day(-3) is the date three days ago as yyyy-MM-dd.
            var today = DateTime.Now.Date;
            Func<int, string> day = days => today.AddDays(days).ToString("yyyy-MM-dd");
            var users = (JArray)state["users"];
            users.First(u => (string)u["upn"] == "adele" + Domain)["properties"] = new JObject { ["Department"] = "Marketing", ["HireDate"] = day(-1) };
            users.First(u => (string)u["upn"] == "megan" + Domain)["properties"] = new JObject { ["Department"] = "Marketing", ["HireDate"] = day(-400), ["SPS-Birthday"] = "2000-07-01" };
            users.Add(Person("alexw", "Alex Wilber", new JObject { ["Department"] = "Sales", ["WorkPhone"] = "+45 3312 4455", ["HireDate"] = day(-3), ["SPS-Birthday"] = "2000-03-12" }));
            users.Add(Person("isaiahl", "Isaiah Langer", new JObject { ["Department"] = "Sales", ["WorkPhone"] = "+45 3312 9999", ["HireDate"] = day(2), ["SPS-Birthday"] = "2000-03-18" }));
            // The #EXT# marker in the login makes this the external user that the
            // AllowExternalUsers setting filters.
            users.Add(Person("lynne_fabrikam.com#EXT#", "Lynne Robbins", new JObject { ["Department"] = "Sales" }));
            // "1" hides this user from address lists, which the address-list-only setting filters;
            // Sales then holds two internal users, this hidden one and the external one.
            users.Add(Person("reception", "Reception Desk", new JObject { ["Department"] = "Sales", ["SPS-HideFromAddressLists"] = "1" }));
            ((JArray)state["sites"]).Add(JObject.Parse(@"{ 'url': 'https://meldevia.sharepoint.localhost/sites/news', 'owner': 'adele@meldevia.onmicrosoft.com',
                'rootWeb': { 'title': 'News', 'lists': [
                  { 'title': 'Pages', 'templateType': 850, 'items': [" + Page(1, "Welcome", "Welcome to Meldevia", News, true, "2026-12-01", "adele", "V2VsY29tZQ==")
                    + Page(2, "Canteen", "Canteen menu", News, true, "2026-12-05", "megan", "Q2FudGVlbg==") + Page(3, "Travel", "Travel policy", Policy, false, "2026-11-20", "adele", "VHJhdmVs")
                    + Page(4, "Welcome-copy", "Welcome to Meldevia", News, false, "2026-11-01", "adele", "V2VsY29tZQ==") + @"] },
                  { 'title': 'Documents', 'url': 'Shared Documents', 'templateType': 101, 'items': [ { 'id': 1, 'name': 'Budget.xlsx', 'values': { 'Title': 'Budget 2027' }, 'file': { 'content': 'QnVkZ2V0' } } ] } ] } }"));
        }

        private const string News = "0x0101009D1CB255DA76424F860D91F20E6C41180077C2F34598E1437D8981D9B61DEB6DD100AA01";
        /// <summary>
        /// The editor-pages query's ContentTypeId prefix matches News but not Policy.
        /// </summary>
        private const string Policy = "0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF3900BB02";

        /// <summary>
        /// Returns one single-quoted JSON item fragment ending in a comma; the bool is lower-cased
        /// to a JSON literal, and the author lookup id reuses the item id.
        /// </summary>
        private static string Page(int id, string name, string title, string contentType, bool corporateNews, string modified, string author, string content)
        {
            return $"{{ 'id': {id}, 'name': '{name}.aspx', 'file': {{ 'content': '{content}' }}, 'values': {{ 'Title': '{title}', 'ContentTypeId': '{contentType}', "
                + $"'CorporateNews': {corporateNews.ToString().ToLower()}, 'Modified': '{modified}T08:00:00Z', 'Author': {{ 'lookupId': {id}, 'lookupValue': '{author}', 'email': '{author}{Domain}' }} }} }},";
        }

        /// <summary>
        /// The login name doubles as the email address.
        /// </summary>
        private static JObject Person(string name, string displayName, JObject properties)
        {
            return new JObject { ["upn"] = name + Domain, ["displayName"] = displayName, ["email"] = name + Domain, ["properties"] = properties };
        }

        private static SignedInRequest SignedIn()
        {
            return new SignedInRequest(Site + "?SPHostUrl=" + Site, "Authorization: Bearer " + SignedInRequest.Token("adele" + Domain));
        }

        private static ClientContext UserContext()
        {
            return Ioc.Resolve<ISharepointContextFactory>().GetClientContext(Site);
        }

        private static IEnumerable<string> Names(IEnumerable<IDictionary<string, object>> rows)
        {
            return rows.Select(r => (string)r["PreferredName"]);
        }

        /// <summary>
        /// Replaces the UDPPermissions element; a null argument leaves its child out, because
        /// XElement ignores null content, so (null, null) stores an empty element, meaning no
        /// setting.
        /// </summary>
        private static void SetPeoplePermissions(bool? allowExternalUsers, bool? addressListOnly)
        {
            var configurationManager = Ioc.Resolve<IConfigurationManager>();
            var configuration = configurationManager.GetMeldeviaConfiguration(false, true);
            configuration.Root.Elements("UDPPermissions").Remove();
            configuration.Root.Add(new XElement("UDPPermissions",
                allowExternalUsers == null ? null : new XElement("AllowExternalUsers", allowExternalUsers.ToString().ToLower()),
                addressListOnly == null ? null : new XElement("AllowExternalUsersShowInAddressListOnly", addressListOnly.ToString().ToLower())));
            configurationManager.SaveMeldeviaConfiguration(configuration);
        }

        [Fact]
        public void People_search_pages_and_sorts_and_follows_the_external_user_and_address_list_settings()
        {
            using (SignedIn())
            using (var context = UserContext())
            {
                var search = Ioc.Resolve<ISearchManager>();
                var byName = new List<SearchOrder> { new SearchOrder { Property = "PreferredName", Direction = OrderDirection.Asc } };
                try
                {
                    SetPeoplePermissions(null, null);
                    // Sorted by name, the four Sales people make up the full list used as the
                    // reference order.
                    var all = search.GetPersonsByQuery("Department:Sales", 0, 10, null, PersonProperties, context, byName);
                    // Start row 1 with two rows gives the second and third names of the sorted
                    // list, so the second argument is a zero-based row offset, not a page number.
                    var page = search.GetPersonsByQuery("Department:Sales", 1, 2, null, PersonProperties, context, byName);
                    // Without select properties or a sort order, the total still counts all four
                    // matches.
                    var withoutSelect = search.GetPersonsByQuery("Department:Sales", 0, 10, null, null, context);
                    // External users are disallowed, so the external account drops out while the
                    // hidden one stays.
                    SetPeoplePermissions(false, true);
                    var membersOnly = search.GetPersonsByQuery("Department:Sales", 0, 10, null, PersonProperties, context, byName);
                    // External users are allowed but only those shown in address lists, so the
                    // external account returns and the hidden account drops out.
                    SetPeoplePermissions(true, true);
                    var addressList = search.GetPersonsByQuery("Department:Sales", 0, 10, null, PersonProperties, context, byName);

                    Assert.Equal(new[] { "Alex Wilber", "Isaiah Langer", "Lynne Robbins", "Reception Desk" }, Names(all.ResultRows));
                    // TotalRows counts every match, not just the two rows returned.
                    Assert.Equal(4, page.TotalRows);
                    Assert.Equal(4, withoutSelect.TotalRows);
                    Assert.Equal(new[] { "Isaiah Langer", "Lynne Robbins" }, Names(page.ResultRows));
                    Assert.Equal(new[] { "Alex Wilber", "Isaiah Langer", "Reception Desk" }, Names(membersOnly.ResultRows));
                    Assert.Equal(new[] { "Alex Wilber", "Isaiah Langer", "Lynne Robbins" }, Names(addressList.ResultRows));
                }
                finally
                {
                    // Runs even when an assertion fails, so later tests see no permission
                    // settings.
                    SetPeoplePermissions(null, null);
                }
            }
        }

        [Fact]
        public void People_search_finds_phone_numbers()
        {
            using (SignedIn())
            using (var context = UserContext())
            {
                var search = Ioc.Resolve<ISearchManager>();

                // The shared number prefix matches both phone numbers; results are sorted first
                // because this overload takes no sort order.
                Assert.Equal(new[] { "Alex Wilber", "Isaiah Langer" }, Names(search.GetPersonsByQuery("+45 3312", 10, null, PersonProperties, context)).OrderBy(x => x));
            }
        }

        [Fact]
        public void Birthdays_and_new_employees_come_by_date_range_in_order()
        {
            using (SignedIn())
            using (var context = UserContext())
            {
                var search = Ioc.Resolve<ISearchManager>();
                var properties = PersonProperties.ToList();

                // The range covers both March birthdays and excludes the July one.
                var birthdays = search.GetBirthdays("SPS-Birthday=2000-03-10..2000-03-20", "b09a7990-05ea-4af9-81ef-edfab16c4e31", "SPS-Birthday", properties, context);
                var employees = search.GetEmployees("Department:Sales", properties, context, 7, 10, "HireDate");

                Assert.Equal(new[] { "Alex Wilber", "Isaiah Langer" }, Names(birthdays));
                // Employees come newest hire first: the one hired two days ahead ranks before the
                // one hired three days ago, and the Marketing hire is left out by the query.
                Assert.Equal(new[] { "Isaiah Langer", "Alex Wilber" }, Names(employees));
            }
        }

        [Fact]
        public void Users_by_login_names_are_cached_the_second_time_and_custom_fields_are_not()
        {
            var logins = new[] { "isaiahl" + Domain, "alexw" + Domain };
            using (SignedIn())
            using (UserContext())
            {
                var search = Ioc.Resolve<ISearchManager>();
                // Removes the cache entry under its key, the logins joined by ", ", so the first
                // call reaches the server.
                Ioc.Resolve<ICacheManager>().Remove("GetUsersByLoginNames:" + string.Join(", ", logins));

                var first = search.GetUsers(logins, Site);
                // Changing the display name between calls shows which later calls are answered
                // from the cache.
                SiteFixture.SeedSharePoint(state => state["users"].First(u => (string)u["upn"] == "alexw" + Domain)["displayName"] = "Alex W. Wilber");
                var second = search.GetUsers(logins, Site);
                var custom = search.GetUsersCutomFieldSelect(logins, Site, new[] { "PreferredName", "AccountName", "Department", "HireDate" });
                // Restores the name before asserting, so other tests see the seeded value.
                SiteFixture.SeedSharePoint(state => state["users"].First(u => (string)u["upn"] == "alexw" + Domain)["displayName"] = "Alex Wilber");

                // The results come in name order, not in the order of the logins passed.
                Assert.Equal(new[] { "Alex Wilber", "Isaiah Langer" }, first.Select(u => u.Name));
                Assert.Equal(new[] { "Sales", "Sales" }, first.Select(u => u.Department));
                // Still the old name: GetUsers answered from the cache filled by the first call.
                Assert.Equal(new[] { "Alex Wilber", "Isaiah Langer" }, second.Select(u => u.Name));
                // The custom field select shows the new name, so it is not cached.
                Assert.Equal(new[] { "Alex W. Wilber", "Isaiah Langer" }, custom.Select(u => u.Name));
                Assert.Equal(DateTime.Now.Date.AddDays(-3).ToString("yyyy-MM-dd"), custom[0].GetField("HireDate"));
                // AccountName is returned in claims form, with a prefix before the login.
                Assert.Equal("i:0#.f|membership|alexw" + Domain, custom[0].AccountName);
                // After the name is restored, a select of just PreferredName returns it again.
                Assert.Equal(new[] { "Alex Wilber", "Isaiah Langer" }, search.GetUsersCutomFieldSelect(logins, Site, new[] { "PreferredName" }).Select(u => u.Name));
            }
        }

        private static IEnumerable<string> Titles(IEnumerable<IDictionary<string, object>> rows)
        {
            return rows.Select(r => (string)r["Title"]);
        }

        [Fact]
        public void Content_search_pages_through_all_results_and_trims_duplicates()
        {
            const string pages = "path:\"https://meldevia.sharepoint.localhost/sites/news/Pages\"";
            var properties = new List<string> { "Title", "Path" };
            using (SignedIn())
            using (var context = UserContext())
            {
                var search = Ioc.Resolve<ISearchManager>();

                // Paging two rows at a time still gathers every page, and the copy with the same
                // title and content is trimmed, leaving three of the four pages.
                Assert.Equal(new[] { "Welcome to Meldevia", "Canteen menu", "Travel policy" }, Titles(search.GetAllResultsByQuery(pages, properties, context, 0, 2)));
                // Passing false turns trimming off, so all four pages come back.
                Assert.Equal(4, search.GetAllResultsByQuery(pages, properties, context, 0, 2, false).Count());
                // Offset 1 with one row returns only the second result.
                Assert.Equal(new[] { "Canteen menu" }, Titles(search.GetByQuery(pages, properties, context, 1, 1)));
                // A row count of zero returns nothing.
                Assert.Empty(search.GetAllResultsByQuery(pages, properties, context, 0, 0));
                // The path joins the site URL, the library's URL "Shared Documents" and the file
                // name, with the space left unescaped.
                Assert.Equal("https://meldevia.sharepoint.localhost/sites/news/Shared Documents/Budget.xlsx", search.GetByQuery("Budget", properties, context, 0, 10).Single()["Path"]);
            }
        }

        [Fact]
        public void Editor_pages_and_corporate_news_come_newest_first()
        {
            var properties = new List<string> { "Title", "LastModifiedTime" };
            using (SignedIn())
            using (var context = UserContext())
            {
                var search = Ioc.Resolve<ISearchManager>();

                // The author and content-type prefix match the two News pages by that author,
                // which come back newest first.
                var editorPages = search.GetEditorPages("Author:adele ContentTypeId:0x0101009D1CB2*", properties, "LastModifiedTime", context, null);
                // Only the two pages flagged as corporate news match, returned newest first.
                var news = search.GetCorporateNews("CorporateNewsOWSBOOL:1", 10, properties, "LastModifiedTime", false, SearchCachingType.GroupCaching, null, context);
                // With true and a limit of one, only the older of the two comes back.
                var oldest = search.GetCorporateNews("CorporateNewsOWSBOOL:1", 1, properties, "LastModifiedTime", true, SearchCachingType.None, null, context);

                Assert.Equal(new[] { "2026-12-01", "2026-11-01" }, editorPages.Select(r => ((DateTime)r["LastModifiedTime"]).ToString("yyyy-MM-dd")));
                Assert.Equal(new[] { "Canteen menu", "Welcome to Meldevia" }, Titles(news));
                Assert.Equal(new[] { "Welcome to Meldevia" }, Titles(oldest));
            }
        }
    }
}
