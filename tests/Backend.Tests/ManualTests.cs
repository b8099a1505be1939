/*
 * Exercises the policy-manual API end to end against SharePoint state seeded afresh for each test
 * instance. The constructor writes a uniquely named site into the shared state. Send appends that
 * site as SPHostUrl to every manual route, and Titles reads the ManualPages titles of a listing as
 * the first user. Tests that change the seeded state afterwards call clearcache before reading
 * again, and their assertions rely on it. A setting changed through reflection is removed again in
 * a finally block, so later tests see the default.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The policy manual (api/meldevia/manual) on a site of its own per test run: three manual pages in two webs, the
    /// travel policy in two major versions, the archived policy past its valid-to date, must-read and relevant-for given
    /// to Adele and to the group "Policy readers" she is in.
    /// </summary>
    [Collection("Site")]
    public class ManualTests
    {
        private const string Host = "https://meldevia.sharepoint.localhost";
        /// <summary>
        /// Content type ids written into the seeded items' ContentTypeId: the publishing one goes
        /// on the root Pages list items and the site-page one on the subweb's Site Pages item.
        /// </summary>
        private const string PublishingPage = "0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF3900E1A7B5EB4F6D4536ABA24236F66055A100543F47658363410F8DC099AA3188F08900A1";
        private const string SitePage = "0x0101009D1CB255DA76424F860D91F20E6C41180077C2F34598E1437D8981D9B61DEB6DD100C73BD40873554BD294C3491242583F3300B2";
        private readonly SiteFixture _site;
        /// <summary>
        /// xUnit builds a new class instance per test, and the random eight-character suffix gives
        /// each instance its own site URL in the shared state.
        /// </summary>
        private readonly string _siteUrl = Host + "/sites/policies" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly Guid _pagesId = Guid.NewGuid();
        private readonly Guid _sitePagesId = Guid.NewGuid();
        /// <summary>
        /// Token of the first user with no app role; every read in this class uses it except the
        /// compliance test, which signs in as the second user.
        /// </summary>
        private readonly string _adele = SignedInRequest.Token("adele@meldevia.onmicrosoft.com");

        public ManualTests(SiteFixture site)
        {
            _site = site;
            // The lookupId values equal the user and group ids seeded below (7, 8, 20), so the
            // person fields resolve to those principals.
            var adele = new { lookupId = 7, lookupValue = "Adele Vance", email = "adele@meldevia.onmicrosoft.com" };
            var megan = new { lookupId = 8, lookupValue = "Megan Bowen", email = "megan@meldevia.onmicrosoft.com" };
            var readers = new { lookupId = 20, lookupValue = "Policy readers" };
            // Both lists get the same field set, so both page kinds carry the must-read,
            // relevant-for, valid-to, responsible, hide-contact and content columns.
            var fields = JArray.FromObject(new[]
            {
                new { internalName = "W365_ManualMustRead", type = "UserMulti" }, new { internalName = "W365_ManualRelevantFor", type = "UserMulti" },
                new { internalName = "W365_ManualValidTo", type = "DateTime" }, new { internalName = "W365_ManualPrimaryResponsible", type = "User" },
                new { internalName = "W365_ManualSecondaryResponsible", type = "User" }, new { internalName = "W365_HidePageContact", type = "Boolean" },
                new { internalName = "PublishingPageContent", type = "HTML" }, new { internalName = "CanvasContent1", type = "Note" }
            });
            // Maps the managed property W365ValidTo to the list's valid-to field; that value comes
            // back in each page's Properties in listing responses.
            SiteFixture.SeedSharePoint(state => state["managedProperties"] = new JObject { ["W365ValidTo"] = "W365_ManualValidTo" });
            // Group 20 contains only the first user, so must-read or relevant-for given to the
            // group reaches her through membership. The root Pages list holds a current travel
            // page and an archive page whose valid-to has passed; a subweb holds one site page.
            SiteFixture.SeedSharePoint(state => ((JArray)state["sites"]).Add(JObject.FromObject(new
            {
                url = _siteUrl,
                owner = "adele@meldevia.onmicrosoft.com",
                users = new[] { new { id = 7, loginName = "i:0#.f|membership|adele@meldevia.onmicrosoft.com" }, new { id = 8, loginName = "i:0#.f|membership|megan@meldevia.onmicrosoft.com" } },
                groups = new[] { new { id = 20, title = "Policy readers", users = new[] { "i:0#.f|membership|adele@meldevia.onmicrosoft.com" } } },
                rootWeb = new
                {
                    title = "Policies",
                    lists = new[]
                    {
                        new
                        {
                            id = _pagesId, title = "Pages", url = "Pages", templateType = 850, enableVersioning = true, enableMinorVersions = true, fields,
                            items = new object[]
                            {
                                new
                                {
                                    // Travel page: must-read through the group, relevant for the
                                    // user directly, two stored versions (1.0, 1.1), and current
                                    // major version 2.
                                    id = 1, name = "travel.aspx",
                                    values = JObject.FromObject(new
                                    {
                                        Title = "Travel policy", ContentTypeId = PublishingPage, W365_ManualMustRead = new[] { readers }, W365_ManualRelevantFor = new[] { adele },
                                        W365_ManualValidTo = "2099-01-01T00:00:00Z", W365_ManualPrimaryResponsible = adele, W365_ManualSecondaryResponsible = megan,
                                        W365_HidePageContact = false, PublishingPageContent = "<p>Travel second class.</p>"
                                    }),
                                    file = new { majorVersion = 2, minorVersion = 0, timeLastModified = "2024-03-01T09:30:00Z", versions = new[] { new { id = 512, versionLabel = "1.0", created = "2024-01-01T00:00:00Z" }, new { id = 513, versionLabel = "1.1", created = "2024-02-01T00:00:00Z" } } }
                                },
                                new
                                {
                                    id = 2, name = "archive.aspx",
                                    values = JObject.FromObject(new { Title = "Archived policy", ContentTypeId = PublishingPage, W365_ManualMustRead = new[] { adele }, W365_ManualValidTo = "2020-01-01T00:00:00Z" }),
                                    file = new { majorVersion = 1, minorVersion = 0, versions = new object[0] }
                                }
                            }
                        }
                    },
                    webs = new[]
                    {
                        new
                        {
                            // The subweb's server-relative URL is built under the site's path, so
                            // its page is found as part of the same site.
                            title = "HR", serverRelativeUrl = new Uri(_siteUrl).AbsolutePath + "/hr",
                            lists = new[]
                            {
                                new
                                {
                                    id = _sitePagesId, title = "Site Pages", url = "SitePages", templateType = 119, enableVersioning = true, enableMinorVersions = true, fields,
                                    items = new object[]
                                    {
                                        new
                                        {
                                            id = 1, name = "conduct.aspx",
                                            values = JObject.FromObject(new
                                            {
                                                Title = "Code of conduct", ContentTypeId = SitePage, W365_ManualMustRead = new[] { adele }, W365_ManualRelevantFor = new[] { readers },
                                                W365_ManualValidTo = "2030-06-30T22:00:00Z", CanvasContent1 = "<div>Be kind.</div>"
                                            }),
                                            file = new { majorVersion = 1, minorVersion = 0, versions = new object[0] }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            })));
        }

        /// <summary>
        /// Picks the separator from the route. "atoz?siteUrl=x" gets "&amp;SPHostUrl=…", and
        /// "clearcache" gets "?SPHostUrl=…". The host value keeps a trailing slash.
        /// </summary>
        private Task<(HttpStatusCode Status, JToken Body)> Send(HttpMethod method, string route, string token, object body = null)
        {
            return _site.Send(method, "api/meldevia/manual/" + route + (route.Contains("?") ? "&" : "?") + "SPHostUrl=" + _siteUrl + "/", token, body);
        }

        private async Task<string[]> Titles(string route)
        {
            // Always reads as the first user and fails the test on any non-200 status before the
            // body is touched.
            var result = await Send(HttpMethod.Get, route + "?siteUrl=" + _siteUrl, _adele);
            Assert.Equal(HttpStatusCode.OK, result.Status);
            return result.Body["ManualPages"].Select(x => (string)x["Title"]).ToArray();
        }

        [Fact]
        public async Task Atoz_mustread_and_relevant_pages_of_the_user()
        {
            // The archived page, whose valid-to has passed, is missing from atoz and
            // relevantpages. It is still in mustread because must-read names the user directly.
            // Each listing must match in the order asserted.
            Assert.Equal(new[] { "Code of conduct", "Travel policy" }, await Titles("atoz"));
            Assert.Equal(new[] { "Archived policy", "Code of conduct", "Travel policy" }, await Titles("mustread"));
            Assert.Equal(new[] { "Code of conduct", "Travel policy" }, await Titles("relevantpages"));

            // Over 500 results for Adele in over 99 groups: the search pages by 500 and asks for 99 groups at a time.
            SiteFixture.SeedSharePoint(state =>
            {
                // Adds 100 groups (ids 100–199) holding the user, making 101 in all. It also adds
                // 500 pages (ids 3–502) whose must-read and relevant-for name group 20 and group
                // 199, which falls past the first 99 groups.
                var site = state["sites"].Single(x => (string)x["url"] == _siteUrl);
                var readers = new[] { new { lookupId = 20, lookupValue = "Policy readers" }, new { lookupId = 199, lookupValue = "Team 199" } };
                foreach (var i in Enumerable.Range(100, 100))
                {
                    ((JArray)site["groups"]).Add(JObject.FromObject(new { id = i, title = "Team " + i, users = new[] { "i:0#.f|membership|adele@meldevia.onmicrosoft.com" } }));
                }
                foreach (var i in Enumerable.Range(3, 500))
                {
                    ((JArray)site["rootWeb"]["lists"][0]["items"]).Add(JObject.FromObject(new { id = i, name = i + ".aspx", values = new { Title = "Page " + i, ContentTypeId = PublishingPage, W365_ManualMustRead = readers, W365_ManualRelevantFor = readers }, file = new { majorVersion = 1, minorVersion = 0 } }));
                }
            });
            // clearcache answers 204; the counts below are read only after it, so they reflect the
            // reseeded state.
            Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Get, "clearcache", _adele)).Status);
            var mustRead = await Titles("mustread");
            var relevant = await Titles("relevantpages");
            // Worked counts: mustread has 500 new pages plus the 3 seeded ones, 503 in all.
            // relevantpages has 500 plus the 2 non-archived pages, 502 in all. Equal distinct
            // counts show that paging by 500 and batching groups neither drops nor repeats a page.
            Assert.Equal(new[] { 503, 503, 502, 502 }, new[] { mustRead.Length, mustRead.Distinct().Count(), relevant.Length, relevant.Distinct().Count() });
        }

        [Fact]
        public async Task Must_read_page_leaves_once_read_and_returns_with_a_new_major_version()
        {
            // Route segments are list id, item id and page version; webServerRelativeUrl names the
            // root web.
            var page = _pagesId + "/1/2.0?webServerRelativeUrl=" + new Uri(_siteUrl).AbsolutePath;
            Assert.True((bool)(await Send(HttpMethod.Get, "canmarkasread/" + page, _adele)).Body);
            // Marking version 2.0 as read turns canmarkasread false and takes the page out of
            // mustread.
            Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Post, "markasread", _adele, new { PageListId = _pagesId, PageId = "1", PageVersion = "2.0" })).Status);
            Assert.False((bool)(await Send(HttpMethod.Get, "canmarkasread/" + page, _adele)).Body);
            Assert.DoesNotContain("Travel policy", await Titles("mustread"));

            // Raising the file to major version 3 leaves the earlier read for 2.0 behind. After
            // clearcache the page is must-read again, and atoz reports PageVersion "3.0" at index
            // 1, after "Code of conduct".
            SiteFixture.SeedSharePoint(state => state["sites"].Single(x => (string)x["url"] == _siteUrl)["rootWeb"]["lists"][0]["items"][0]["file"]["majorVersion"] = 3);
            Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Get, "clearcache", _adele)).Status);
            Assert.Contains("Travel policy", await Titles("mustread"));
            Assert.Equal("3.0", (string)(await Send(HttpMethod.Get, "atoz?siteUrl=" + _siteUrl, _adele)).Body["ManualPages"][1]["PageVersion"]);
        }

        [Fact]
        public async Task Page_active_responsible_versions_and_content()
        {
            var web = "?webServerRelativeUrl=" + new Uri(_siteUrl).AbsolutePath;
            // Page 1, with its valid-to ahead, is active; page 2, with its valid-to passed, is
            // not.
            Assert.False((bool)(await Send(HttpMethod.Get, "pageactive/" + _pagesId + "/1/2.0" + web, _adele)).Body["IsNotActive"]);
            Assert.True((bool)(await Send(HttpMethod.Get, "pageactive/" + _pagesId + "/2/1.0" + web, _adele)).Body["IsNotActive"]);

            // Responsibles come from the item's two person fields even though version 2.1 is asked
            // for. ShowPageresponsible is true with W365_HidePageContact false on this item.
            var responsible = (await Send(HttpMethod.Get, "pageresponsible/" + _pagesId + "/1/2.1" + web, _adele)).Body;
            Assert.Equal("Adele Vance", (string)responsible["PrimaryMeldeviaUser"]["Name"]);
            Assert.Equal("megan@meldevia.onmicrosoft.com", (string)responsible["SecondaryMeldeviaUser"]["Email"]);
            Assert.True((bool)responsible["ShowPageresponsible"]);

            var versions = (await Send(HttpMethod.Get, "pageversions/" + _pagesId + "/1/2.1" + web, _adele)).Body;
            // Versions come newest first: the current 2.0, then the stored 1.1 and 1.0.
            Assert.Equal(new[] { "2.0", "1.1", "1.0" }, versions["Versions"].Select(x => (string)x["VersionLabel"]));
            Assert.Equal(0, (int)versions["MajorVersionId"]);

            // The site page is read through the HR web URL; its CanvasContent1 value comes back
            // unchanged as Content.
            var content = (await Send(HttpMethod.Get, "getPolicyContent?webUrl=" + _siteUrl + "/hr&pageUrl=" + _siteUrl + "/hr/SitePages/conduct.aspx", _adele)).Body;
            Assert.Equal("<div>Be kind.</div>", (string)content["Content"]);
        }

        [Fact]
        public async Task Compliance_report_and_csv_for_managers_only()
        {
            var criteria = new { SiteUrl = _siteUrl };
            // Without the manager role the report is refused with 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Post, "compliancereport", SignedInRequest.Token("megan@meldevia.onmicrosoft.com"), criteria)).Status);
            var manager = SiteFixture.TokenWithRole("megan@meldevia.onmicrosoft.com", MeldeviaRole.Manager);
            var report = (await Send(HttpMethod.Post, "compliancereport", manager, criteria)).Body;
            // The travel page needs one reader: the group holds one user, and her missing read
            // lists the group's title as its reason.
            var travel = report.Single(x => (string)x["PageName"] == "Travel policy");
            Assert.Equal(1, (int)travel["NeedReadUsersCount"]);
            Assert.Equal(new[] { "Policy readers" }, travel["NotReadUsers"][0]["Reasons"].Select(x => (string)x));

            // The CSV splits into a "sep=," separator hint, a header row and six data rows (3 × 2
            // as asserted); empty entries from either line ending are dropped.
            var csv = ((string)(await Send(HttpMethod.Post, "compliancecsv", manager, criteria)).Body).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("sep=,", csv[0]);
            Assert.StartsWith("\"Level\",\"Web\",\"Page\",\"Page Url\"", csv[1]);
            Assert.Equal(3 * 2, csv.Skip(2).Count());
            // The travel row carries version "2.0", the last-modified time formatted yyyy-MM-dd
            // HH:mm, two counts of 1, then the user's name, login and reason.
            Assert.Contains(csv, x => x.StartsWith("\"User\",\"Policies\",\"Travel policy\"") && x.Contains(",\"2.0\",2024-03-01 09:30,1,1,\"Adele Vance\",\"i:0#.f|membership|adele@meldevia.onmicrosoft.com\",\"Policy readers\","));
        }

        [Fact]
        public async Task Valid_to_is_shown_in_the_users_time_zone_unless_UseUserTimeZone()
        {
            // Gives the user a UTC+01:00 profile time zone. The travel page's valid-to is late
            // evening UTC, so in her zone it falls on the next day, and the listing shows that
            // date alone.
            SiteFixture.SeedSharePoint(state => state["users"].Single(x => (string)x["upn"] == "adele@meldevia.onmicrosoft.com")["properties"] = new JObject { ["SPS-TimeZone"] = "(UTC+01:00) Amsterdam, Berlin, Bern, Rome, Stockholm, Vienna" });
            Func<Task<JToken>> validTo = async () => (await Send(HttpMethod.Get, "relevantpages?siteUrl=" + _siteUrl, _adele)).Body["ManualPages"][0]["Properties"]["W365ValidTo"];
            Assert.Equal("2030-07-01", (string)await validTo());

            // AppSettings is a private static NameValueCollection on AppSettingsManager. Its
            // read-only flag is cleared through reflection so UseUserTimeZone can be set here; the
            // finally block removes the key again.
            var settings = (NameValueCollection)typeof(AppSettingsManager).GetField("AppSettings", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
            settings["UseUserTimeZone"] = "true";
            try
            {
                Assert.Equal(HttpStatusCode.NoContent, (await Send(HttpMethod.Get, "clearcache", _adele)).Status);
                // With UseUserTimeZone set and the cache cleared, the value is a full timestamp
                // that equals the stored valid-to once converted to UTC.
                Assert.Equal("2030-06-30T22:00", ((DateTime)await validTo()).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm"));
            }
            finally
            {
                settings.Remove("UseUserTimeZone");
            }
        }
    }
}
