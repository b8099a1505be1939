/*
 * Applies the "Provisioning" template to one seeded site and checks each effect by rereading the
 * persisted JSON state. SeedSite replaces the site's entry in the shared state before each test.
 * Apply runs a template inside a signed-in request while a local HttpListener waits for the single
 * HTTP call the template makes, then returns that call's body and headers plus an HttpContext
 * item. State and SiteState parse the state file again on every call, so assertions see what the
 * run wrote. The first test applies the template twice and compares collection counts to show the
 * rerun adds nothing; the second deploys ad hoc action sets to check error handling.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Briretro.BLL.Context;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using TemplateManager.BLL;
using TemplateManager.BLL.Actions;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The template Templates/Provisioning.xml, which uses every provisioning action, applied to a site of the SharePoint stand-in.
    /// </summary>
    [Collection("Site")]
    public class ProvisioningTests
    {
        /// <summary>
        /// Key that SeedSite, SiteState and the assertions use to find this site in the state's
        /// "sites" array; the assertions also expect template variables to expand to this value.
        /// </summary>
        private const string Site = "https://meldevia.sharepoint.localhost/sites/provisioning";
        /// <summary>
        /// Id of the content type the template creates; the list's copy and the home page's content
        /// type are checked by prefix, because a child content type id is the parent id followed by
        /// "00" and a GUID.
        /// </summary>
        private const string ContentTypeId = "0x0100A1B2C3D4E5F60718293A4B5C6D7E8F90";
        private readonly SiteFixture _site;

        public ProvisioningTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// Builds one seeded file item with its text stored as base64, the way the state keeps file
        /// content. values falls back to an empty object so every item has a "values" property; id
        /// 0 and folder "" are the defaults. For example, File("home.aspx",
        /// "&lt;html&gt;Home&lt;/html&gt;", new { Title = "Home" }, 1) gives item 1 with Title
        /// "Home".
        /// </summary>
        private static JObject File(string name, string content, object values = null, int id = 0, string folder = "")
        {
            return JObject.FromObject(new { id, folder, name, values = values ?? new { }, file = new { content = Convert.ToBase64String(Encoding.UTF8.GetBytes(content)) } });
        }

        /// <summary>A site with a pages library, the master page gallery's layouts, a theme, a links list and a list with three workflows.</summary>
        private static void SeedSite()
        {
            // The callback edits the state object in place, and the fixture then stores it.
            SiteFixture.SeedSharePoint(state =>
            {
                ((JArray)state["sites"]).Where(s => (string)s["url"] == Site).ToList().ForEach(s => s.Remove());
                // Only these ids are known feature definitions, so a template feature outside this
                // list counts as unknown and is expected to be skipped rather than activated.
                state["featureDefinitions"] = new JArray("f6924d36-2fa8-4f0b-b16d-06b7250180fa", "94c94ca6-b32f-4da9-a9e3-1f3d343d7ecb", "00bfea71-d8fe-4fec-8dad-01c19a6e4053");
                ((JArray)state["sites"]).Add(JObject.FromObject(new
                {
                    url = Site,
                    owner = "adele@meldevia.onmicrosoft.com",
                    features = new[] { "b50e3104-6812-424f-a011-cc90e6327318" },
                    rootWeb = new
                    {
                        title = "Provisioning",
                        features = new[] { "00bfea71-d8fe-4fec-8dad-01c19a6e4053" },
                        contentTypes = new[] { new { id = "0x01", name = "Item" }, new { id = "0x0101", name = "Document" } },
                        folders = new[] { "_catalogs/theme", "_catalogs/theme/15" },
                        files = new[] { File("palette011.spcolor", "<s:colorPalette />", folder: "_catalogs/theme/15") },
                        lists = new object[]
                        {
                            new { title = "Pages", url = "Pages", templateType = 850, enableVersioning = true, enableMinorVersions = true, items = new[] { File("home.aspx", "<html>Home</html>", new { Title = "Home" }, 1) } },
                            new
                            {
                                title = "Master Page Gallery", url = "_catalogs/masterpage", templateType = 116,
                                items = new[] { "ArticleLeft", "ArticleRight", "Project" }.Select((n, i) => File(n + ".aspx", "<%@ Page %>", new { UniqueId = "0f4e7c2a-1111-4a5b-8c9d-00000000000" + (i + 1) }, i + 1))
                            },
                            new { title = "Links", url = "Lists/Links", templateType = 103 },
                            new { title = "Tasks", url = "Lists/Tasks", templateType = 107, workflowAssociations = new[] { new { name = "Approval" }, new { name = "Collect Feedback" }, new { name = "Three-state" } } }
                        }
                    }
                }));
            });
        }

        /// <summary>
        /// Reads SharePoint.json from the app domain's DataDirectory on every call and caches
        /// nothing, so two results taken before and after a run stay independent copies.
        /// </summary>
        private static JObject State()
        {
            return JObject.Parse(System.IO.File.ReadAllText(Path.Combine((string)AppDomain.CurrentDomain.GetData("DataDirectory"), "SharePoint.json")));
        }

        private static JToken SiteState()
        {
            // Single throws if the site is missing or appears twice, which would mean SeedSite's
            // removal step did not run.
            return State()["sites"].Single(s => (string)s["url"] == Site);
        }

        /// <summary>Applies a template to the site as a signed-in user; returns what the endpoint received and the code action's context item.</summary>
        private static (string Body, string Token, string AppUrl, object ContextItem) Apply(Action<ClientContext> apply)
        {
            using (var endpoint = new HttpListener())
            {
                // Fixed local prefix; the template's HTTP call action must post to this address
                // for the wait below to succeed.
                endpoint.Prefixes.Add("http://127.0.0.1:8097/provisioning/");
                // Started before the template runs so the call cannot arrive before anything is
                // listening.
                endpoint.Start();
                // Blocks on a background thread for exactly one request; a second call from the
                // same run would find no listener waiting.
                var received = Task.Run(() =>
                {
                    var request = endpoint.GetContext();
                    var body = new StreamReader(request.Request.InputStream).ReadToEnd();
                    // Captures the form body plus the token and app-url headers before the
                    // response is closed.
                    var result = (body, request.Request.Headers["MeldeviaSPToken"], request.Request.Headers["x-meldevia-appurl"]);
                    // Answers with a short body so the template's call completes; the false
                    // argument sends it without blocking.
                    request.Response.Close(Encoding.UTF8.GetBytes("done"), false);
                    return result;
                });
                // Makes a current HttpContext for the site URL with a bearer token for the seeded
                // owner; it is disposed when Apply returns.
                using (new SignedInRequest(Site + "/?SPHostUrl=" + Site, "Authorization: Bearer " + SignedInRequest.Token("adele@meldevia.onmicrosoft.com")))
                {
                    // Created while the signed-in request is current, so the client context
                    // belongs to that user.
                    var context = Ioc.Resolve<ISharepointContextFactory>().GetClientContext(Site);
                    apply(context);
                    // Fails the test if the template has not called the endpoint within ten
                    // seconds.
                    Assert.True(received.Wait(10000));
                    // The context item is read inside the using block because it lives in the
                    // current request's Items, which go away with the request.
                    return (received.Result.body, received.Result.Item2, received.Result.Item3, HttpContext.Current.Items["provisionedWeb"]);
                }
            }
        }

        [Fact]
        public void A_template_with_every_action_changes_the_site_and_a_second_run_adds_nothing_that_is_there()
        {
            SeedSite();
            // Applies the template by name to the context's site and root web; the same call is
            // repeated later to check idempotence.
            var applied = Apply(context => Ioc.Resolve<ITemplateRepositoryManager>().ApplyTemplate("Provisioning", context, context.Site, context.Web));
            var site = SiteState();
            var web = site["rootWeb"];
            var lists = (JArray)web["lists"];
            // These local functions read the captured lists variable, so once it is reassigned for
            // the second run, Item reads from the new state.
            JToken List(string title) => lists.Single(l => (string)l["title"] == title);
            JToken Item(string list, string name) => List(list)["items"].Single(i => (string)i["name"] == name);

            // features: activated on the site and the web, the unknown one skipped, the wiki feature deactivated
            Assert.Equal(new[] { "f6924d36-2fa8-4f0b-b16d-06b7250180fa" }, site["features"].Values<string>());
            // The seeded web feature no longer appears and only the template's web feature
            // remains.
            Assert.Equal(new[] { "94c94ca6-b32f-4da9-a9e3-1f3d343d7ecb" }, web["features"].Values<string>());
            // fields (named by their display names, as SharePoint does without AddFieldInternalNameHint; one with its translated title), the content type with both field links, the list's copy first in its order
            Assert.Equal("Subtitle (en)", (string)web["fields"].Single(f => (string)f["internalName"] == "Subtitle")["title"]);
            var department = web["fields"].Single(f => (string)f["internalName"] == "Department");
            Assert.Equal("TaxonomyFieldTypeMulti", (string)department["type"]);
            var contentType = web["contentTypes"].Single(c => (string)c["id"] == ContentTypeId);
            Assert.Equal(new[] { "Subtitle", "Department" }, contentType["fieldLinks"].Select(l => (string)l["name"]));
            Assert.True((bool)contentType["fieldLinks"][0]["required"]);
            // The list holds its own copy of the site content type, so its id only starts with
            // ContentTypeId followed by "00".
            Assert.StartsWith(ContentTypeId + "00", (string)List("News")["uniqueContentTypeOrder"][0]);
            Assert.True((bool)List("News")["contentTypesEnabled"]);
            Assert.True((bool)List("Archive")["hidden"]);
            // folders, list items in the links list (by its template type), groups, the role definition and the web's rights
            Assert.Contains(List("Archive")["items"], i => (string)i["name"] == "Q1" && (string)i["folder"] == "2026");
            // The first link's title has the site URL substituted into it, and items come back in
            // the order the template adds them.
            Assert.Equal(new[] { "Intranet home: " + Site, "News" }, List("Links")["items"].Select(i => (string)i["values"]["Title"]));
            var editors = site["groups"].Single(g => (string)g["title"] == "Provisioning Editors");
            Assert.False((bool)editors["onlyAllowMembersViewMembership"]);
            var readers = site["groups"].Single(g => (string)g["title"] == "Provisioning Readers");
            var editorRole = site["roleDefinitions"].Single(r => (string)r["name"] == "Meldevia Editor");
            Assert.Equal(new[] { "ViewListItems", "EditListItems" }, editorRole["basePermissions"].Values<string>());
            var reader = site["roleDefinitions"].Single(r => (string)r["roleTypeKind"] == "Reader");
            // Each group holds exactly one role definition on the web: the editors the custom role
            // and the readers the built-in Reader role.
            Assert.Contains(web["roleAssignments"], a => (int)a["principalId"] == (int)editors["id"] && a["roleDefinitionIds"].Values<int>().Single() == (int)editorRole["id"]);
            Assert.Contains(web["roleAssignments"], a => (int)a["principalId"] == (int)readers["id"] && a["roleDefinitionIds"].Values<int>().Single() == (int)reader["id"]);
            // term sets: the site collection's group and the tenant's Meldevia Global group; the field bound to Departments
            var groups = State()["termStore"]["groups"];
            // The site's term group is matched through the site's id, which the seed never sets
            // and the state assigns.
            var departments = groups.Single(g => (Guid?)g["siteCollectionId"] == (Guid)site["id"])["termSets"].Single(t => (string)t["name"] == "Departments");
            Assert.Equal((Guid)departments["id"], (Guid)department["termSetId"]);
            Assert.Contains(groups.Single(g => (string)g["name"] == "Meldevia Global")["termSets"], t => (string)t["id"] == "5e1f0c3a-7b2d-4c8e-9f6a-1b2c3d4e5f60");
            // custom actions on the site and on the web (its ribbon read from the template's files)
            Assert.Equal("~sitecollection/Style Library/meldevia.js", (string)site["userCustomActions"].Single(a => (string)a["name"] == "MeldeviaScripts")["scriptSrc"]);
            var share = web["userCustomActions"].Single(a => (string)a["name"] == "MeldeviaShare");
            Assert.Contains("Meldevia.Share", (string)share["commandUIExtension"]);
            Assert.Equal("List", (string)share["registrationType"]);
            // files: one from the template's files (variables replaced), one copied from the site
            Assert.Contains("href=\"" + Site + "\"", Encoding.UTF8.GetString((byte[])Item("Pages", "welcome.aspx")["file"]["content"]));
            Assert.Contains(List("Archive")["items"], i => (string)i["name"] == "home-copy.aspx" && (string)i["folder"] == "Policies");
            Assert.Equal("Notes\n", Encoding.UTF8.GetString((byte[])Item("Pages", "notes.aspx")["file"]["content"]));
            // the deployed page: two web parts (one moved, with its preview image; the list view's fields set), its title, published and approved
            var article = Item("Pages", "article.aspx");
            Assert.Equal("Article", (string)article["values"]["Title"]);
            // In SharePoint a moderation status of 0 means approved.
            Assert.Equal(0, (int)article["values"]["_ModerationStatus"]);
            Assert.Equal(1, (int)article["file"]["majorVersion"]);
            var parts = article["file"]["webParts"];
            Assert.Equal(2, parts.Count());
            var welcome = parts.Single(p => (string)p["properties"]["Title"] == "Welcome");
            Assert.Equal("Left", (string)welcome["zoneId"]);
            // The welcome web part ends up in the Left zone at index 2 after being moved.
            Assert.Equal(2, (int)welcome["zoneIndex"]);
            Assert.Equal("None", (string)welcome["properties"]["ChromeType"]);
            Assert.Equal("Says welcome", (string)welcome["properties"]["Description"]);
            // EscapeUriString turns the space in the image file name into %20, matching the stored
            // value.
            Assert.Equal(Uri.EscapeUriString(Site + "/Images/welcome image.png"), (string)welcome["properties"]["PublishingPreviewImage"]);
            var news = parts.Single(p => (string)p["properties"]["Title"] == "Latest news");
            var view = List("News")["views"].Single(v => (string)v["id"] == (string)news["id"]);
            Assert.Equal(new[] { "Title", "Subtitle" }, view["viewFields"].Values<string>());
            Assert.Equal("None", (string)view["toolbar"]);
            // the welcome page's web parts all removed, then one added from the sub-web
            Assert.Equal("Script", (string)Item("Pages", "welcome.aspx")["file"]["webParts"].Single()["properties"]["Title"]);
            // the home page: checked out, its content type and title set, checked in as a minor version and published
            var home = Item("Pages", "home.aspx");
            Assert.StartsWith(ContentTypeId + "00", (string)home["values"]["ContentTypeId"]);
            Assert.Equal("Home of " + Site, (string)home["values"]["Title"]);
            Assert.Equal("None", (string)home["file"]["checkOutType"]);
            // The home page has moved to major version 2 after being checked in as a minor version
            // and then published.
            Assert.Equal(2, (int)home["file"]["majorVersion"]);
            Assert.Equal("Pages/home.aspx", (string)web["welcomePage"]);
            // property bag: templates, page layouts, default layout, navigation, search; navigation sources, theme, renditions
            var properties = web["allProperties"];
            Assert.Equal("News#;Project", (string)properties["__MeldeviaTemplates"]);
            // Only the guids of ArticleLeft and ArticleRight, numbered 1 and 2 by the seed, are
            // allowed; Project, numbered 3, is left out.
            var layouts = System.Xml.Linq.XElement.Parse((string)properties["__PageLayouts"]).Elements("layout").Select(l => (string)l.Attribute("guid"));
            Assert.Equal(new[] { "0f4e7c2a-1111-4a5b-8c9d-000000000001", "0f4e7c2a-1111-4a5b-8c9d-000000000002" }, layouts);
            // The default layout is stored as a single element carrying the layout's guid and its
            // server-relative URL.
            Assert.Equal("<layout guid=\"0f4e7c2a-1111-4a5b-8c9d-000000000002\" url=\"/sites/provisioning/_catalogs/masterpage/ArticleRight.aspx\" />", (string)properties["__DefaultPageLayout"]);
            Assert.Equal("1", (string)properties["__GlobalNavigationIncludeTypes"]);
            Assert.Equal("True", (string)properties["__NavigationShowSiblings"]);
            Assert.Equal("False", (string)properties["__InheritCurrentNavigation"]);
            Assert.Equal("PortalProvider", (string)web["globalNavigationSource"]);
            Assert.Equal("https://meldevia.sharepoint.localhost/search/Pages", (string)properties["SRCH_ENH_FTR_URL_WEB"]);
            Assert.Equal("https://meldevia.sharepoint.localhost/search", (string)properties["SRCH_ENH_FTR_URL_SITE"]);
            Assert.Contains("\"ResultsPageAddress\":\"https://meldevia.sharepoint.localhost/search/Pages/results.aspx\"", (string)properties["SRCH_SB_SET_WEB"]);
            Assert.Equal("/sites/provisioning/_catalogs/theme/15/palette011.spcolor", (string)web["colorPaletteUrl"]);
            // Each rendition is flattened to "name:widthxheight", so a 400 by 225 rendition reads
            // "Teaser:400x225".
            Assert.Equal(new[] { "Teaser:400x225", "Thumbnail:120x120" }, site["imageRenditions"].Select(r => r["name"] + ":" + r["width"] + "x" + r["height"]));
            // workflows: the named one and then the first removed
            Assert.Equal(new[] { "Three-state" }, List("Tasks")["workflowAssociations"].Select(w => (string)w["name"]));
            // the sub-web with its own actions: its list, and page layouts inherited, then the parent's with its own
            var projects = web["webs"].Single();
            Assert.Equal("/sites/provisioning/projects", (string)projects["serverRelativeUrl"]);
            Assert.Contains(projects["lists"], l => (string)l["title"] == "Milestones");
            Assert.Equal(new[] { "Subtitle", "Department" }, projects["contentTypes"].Single()["fieldLinks"].Select(l => (string)l["name"]));
            // Three layouts in total: the two inherited from the root web plus the sub-web's own.
            Assert.Equal(3, System.Xml.Linq.XElement.Parse((string)projects["allProperties"]["__PageLayouts"]).Elements("layout").Count());
            // code run through the container, and the endpoint called with the user's token and the application's url
            Assert.Equal(Site, applied.ContextItem);
            // The body is form encoded, so the site URL appears URL-encoded after WebUrl=.
            Assert.Equal("WebUrl=" + HttpUtility.UrlEncode(Site) + "&Template=Provisioning", applied.Body);
            Assert.False(string.IsNullOrEmpty(applied.Token));
            Assert.Equal(Ioc.Resolve<IAppSettingsManager>().AppUrl, applied.AppUrl);

            // again
            Apply(context => Ioc.Resolve<ITemplateRepositoryManager>().ApplyTemplate("Provisioning", context, context.Site, context.Web));
            var again = SiteState();
            lists = (JArray)again["rootWeb"]["lists"];
            // After the rerun, the welcome page has not been left checked out.
            Assert.Equal("None", (string)Item("Pages", "welcome.aspx")["file"]["checkOutType"]);
            // Joins the element counts of thirteen collections into one string, so a single
            // comparison shows whether the rerun added any group, field, list, action, role
            // assignment, field link or web part.
            string Count(JToken s) => string.Join(",", new[]
            {
                s["groups"], s["roleDefinitions"], s["rootWeb"]["fields"], s["rootWeb"]["contentTypes"], s["rootWeb"]["lists"], s["rootWeb"]["webs"],
                s["userCustomActions"], s["rootWeb"]["userCustomActions"], s["imageRenditions"], s["rootWeb"]["roleAssignments"], contentTypeOf(s)["fieldLinks"],
                s["rootWeb"]["lists"].Single(l => (string)l["title"] == "News")["contentTypes"], s["rootWeb"]["lists"].Single(l => (string)l["title"] == "Pages")["items"]
                    .Single(i => (string)i["name"] == "article.aspx")["file"]["webParts"]
            }.Select(c => c.Count()));
            JToken contentTypeOf(JToken s) => s["rootWeb"]["contentTypes"].Single(c => (string)c["id"] == ContentTypeId);
            // site was parsed before the second run and is not changed by it, so it still holds
            // the first run's counts.
            Assert.Equal(Count(site), Count(again));
            // Across every term group there are exactly two term sets with these names, so neither
            // was created a second time.
            Assert.Equal(2, State()["termStore"]["groups"].Sum(g => g["termSets"].Count(t => new[] { "Departments", "Locations" }.Contains((string)t["name"]))));
        }

        [Fact]
        public void A_failing_action_stops_the_set_unless_it_may_resume()
        {
            SeedSite();
            // Writes the actions inside an ActionSet root to a temp file and loads it through
            // ActionSet.Load, the same path a template file takes.
            ActionSet Set(string actions)
            {
                var path = Path.GetTempFileName();
                System.IO.File.WriteAllText(path, "<ActionSet name=\"Test\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><Actions>" + actions + "</Actions></ActionSet>");
                return ActionSet.Load(path);
            }
            // {0} takes an optional error attribute and {1} names the group created after a
            // feature activation that fails because the feature id is unknown.
            const string Unknown = "<Action xsi:type=\"ActivateFeatureAction\" scope=\"Web\" featureId=\"99999999-9999-9999-9999-999999999999\" {0} />"
                + "<Action xsi:type=\"CreateGroupAction\" scope=\"Site\" name=\"{1}\" />";
            using (new SignedInRequest(Site + "/?SPHostUrl=" + Site, "Authorization: Bearer " + SignedInRequest.Token("adele@meldevia.onmicrosoft.com")))
            {
                var context = Ioc.Resolve<ISharepointContextFactory>().GetClientContext(Site);
                // The template folder is mapped from ~/Templates for actions that read files from
                // it.
                void Deploy(ActionSet set) => set.Deploy(context, context.Web, HostingEnvironment.MapPath("~/Templates"), Ioc.Resolve<ActionUtils>());

                // Without onErrorResumeNext, the failing activation throws and the group action
                // after it never runs.
                Assert.Throws<ServerException>(() => Deploy(Set(string.Format(Unknown, "", "Stopped"))));
                // With onErrorResumeNext="true", the failure is passed over and the next action
                // still creates its group.
                Deploy(Set(string.Format(Unknown, "onErrorResumeNext=\"true\"", "Resumed")));
                // a sub-web's page layouts merged with those inherited from a root web that has none
                Deploy(Set("<Action xsi:type=\"CreateSubWebAction\"><Url>team</Url><SubWebActions><Actions><Action xsi:type=\"SetPagelayoutsAction\">inherit</Action>"
                    + "<Action xsi:type=\"SetPagelayoutsAction\" replace=\"false\"><Pagelayout guid=\"1\">x</Pagelayout></Action></Actions></SubWebActions></Action>"));
            }
            // Read after the signed-in request ends; the state file holds what the deployments
            // persisted.
            var groups = SiteState()["groups"].Select(g => (string)g["title"]).ToList();
            Assert.DoesNotContain("Stopped", groups);
            Assert.Contains("Resumed", groups);
        }
    }
}
