/*
 * Drives install, uninstall, enable and the admin page end to end against the in-memory SharePoint
 * state and the app database. Each test seeds a site collection with SeedSite and acts through the
 * admin page (OpenPage, a simulated hosted request) or the task manager. It then reads SharePoint
 * back through an app-only context (InSite). Installs are queued tasks: ProcessTaskQueueBlocking
 * runs a site's queue on the calling thread, and otherwise a background worker picks them up.
 * SignedInRequest supplies the request context that these calls need.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Autofac;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using AdminPage = GUI.Web.Base.Pages.Briretro;
using AvaliableTabs = GUI.Web.Base.Pages.AvaliableTabs;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class AppLifeCycleTests
    {
        private const string Tenant = "https://meldevia.sharepoint.localhost";

        static AppLifeCycleTests()
        {
            // What the host gives the application: a site name and the host that runs background work items.
            Stubs.MonoHost.BackgroundWorkHost.Register();
            typeof(HostingEnvironment).GetProperty("SiteName").SetValue(null, "Meldevia tests");
        }

        /// <summary>
        /// The fixture is unused; sharing the "Site" collection keeps these tests from running
        /// alongside the other site tests.
        /// </summary>
        public AppLifeCycleTests(SiteFixture site)
        {
        }

        /// <summary>
        /// Adds a site collection under the tenant to the stub's "sites". It only gets the feature
        /// later called publishing when asked, and its root web holds a web part gallery with Group
        /// and QuickAddGroups text fields. Returns the site's URL.
        /// </summary>
        private static string SeedSite(string name, bool publishing)
        {
            var url = Tenant + "/sites/" + name;
            SiteFixture.SeedSharePoint(state => ((JArray)state["sites"]).Add(JObject.FromObject(new
            {
                url,
                owner = "adele@meldevia.onmicrosoft.com",
                features = publishing ? new[] { "f6924d36-2fa8-4f0b-b16d-06b7250180fa" } : new string[0],
                rootWeb = new
                {
                    title = name,
                    lists = new[] { new { title = "Web Part Gallery", url = "_catalogs/wp", templateType = 113, fields = new[] { new { internalName = "Group", type = "Text" }, new { internalName = "QuickAddGroups", type = "Text" } } } }
                }
            })));
            return url;
        }

        /// <summary>Runs the admin page on a request of the site, as the host does; its status, or where it redirects.</summary>
        private static string OpenPage(string query, IPrincipal user = null, string token = null)
        {
            // The response body goes to this writer, so the page's output can be part of the
            // returned string.
            var output = new StringWriter();
            // The Bearer header is sent only when a token is given; otherwise the request carries
            // no token and the user is whatever principal is passed.
            using (new SignedInRequest(output, "http://127.0.0.1:8080/Base/Pages/Briretro.aspx" + query, token == null ? new string[0] : new[] { "Authorization: Bearer " + token }))
            {
                Thread.CurrentPrincipal = user;
                if (token != null)
                {
                    Ioc.Resolve<ISharepointContextFactory>().ValidateToken(); // as Global.Application_AuthenticateRequest
                }
                var context = HttpContext.Current;
                context.ApplicationInstance = new HttpApplication();
                new AdminPage().ProcessRequest(context);
                // Flushing first makes the body reach the writer before the status and body are
                // read.
                context.Response.Flush();
                // A redirect gives its target URL; anything else gives "status body", which is why
                // callers assert with StartsWith("200") or ("403").
                return context.Response.RedirectLocation ?? context.Response.StatusCode + " " + output;
            }
        }

        /// <summary>
        /// Reads the site with the app's own rights, independent of the test's user, and disposes
        /// the context afterwards.
        /// </summary>
        private static T InSite<T>(string url, Func<ClientContext, T> read)
        {
            using (var context = Ioc.Resolve<ISharepointContextFactory>().GetAppOnlyClientContext(url))
            {
                return read(context);
            }
        }

        private static UserCustomAction Scriptloader(ClientContext context)
        {
            // The scriptloader is the site-level custom action named "Briretro"; null when the
            // site has none.
            return context.Site.EnsureProperty(s => s.UserCustomActions).FirstOrDefault(x => x.Name == "Briretro");
        }

        private static bool RootWebHasFeature(ClientContext context, string featureId)
        {
            return context.Site.RootWeb.EnsureProperty(w => w.Features).Any(f => f.DefinitionId == new Guid(featureId));
        }

        [Fact]
        public void Install_from_the_admin_page_runs_to_the_end_and_uninstall_removes_it()
        {
            var url = SeedSite("install", false);
            var admin = SiteFixture.TokenWithRole("adele@meldevia.onmicrosoft.com", MeldeviaRole.Admin_Global_Admin);
            string webhook;
            // Collects webhook posts on a local prefix until one is the installed event for this
            // site. Posts for other sites or events are answered and skipped, and listening starts
            // before the install so no post is missed.
            using (var webhooks = new HttpListener())
            {
                webhooks.Prefixes.Add("http://127.0.0.1:8092/webhooks/");
                webhooks.Start();
                var received = Task.Run(async () =>
                {
                    while (true)
                    {
                        var request = await webhooks.GetContextAsync();
                        var body = new StreamReader(request.Request.InputStream).ReadToEnd();
                        // Each post is answered at once, so the sender is not kept waiting while
                        // the body is checked.
                        request.Response.Close();
                        if (body.Contains("\"EventName\":\"MeldeviaInstalledEvent\"") && body.Contains("\"Url\":\"" + url + "\""))
                        {
                            return body;
                        }
                    }
                });

                // The admin page only queues the install and answers 200; the work itself is done
                // below.
                Assert.StartsWith("200", OpenPage("?SPHostUrl=" + HttpUtility.UrlEncode(url) + "&installOrUpgrade=true", token: admin));
                SitecollectionTaskQueue task;
                using (new SignedInRequest("http://127.0.0.1:8080/"))
                {
                    // Runs this site's queue to its end on this thread and returns the last task;
                    // it needs the request context opened around it.
                    task = Ioc.Resolve<ISitecollectionTaskManager>().ProcessTaskQueueBlocking(url);
                }

                Assert.True(task.Progress == 100, task.Message);
                // The installed event may arrive after the task ends, so the post is awaited for
                // up to 30 seconds.
                Assert.True(received.Wait(30000));
                webhook = received.Result;
            }
            // Without a token, uninstall is refused with 403 and nothing is removed, as the
            // following asserts check.
            Assert.StartsWith("403", OpenPage("?SPHostUrl=" + HttpUtility.UrlEncode(url) + "&uninstall=true"));
            Assert.Contains("\"Url\":\"" + url + "\"", webhook);
            Assert.Contains("meldeviaInject(", InSite(url, c => Scriptloader(c).ScriptBlock));
            Assert.True(InSite(url, c => RootWebHasFeature(c, "00bfea71-d8fe-4fec-8dad-01c19a6e4053")));
            // The plain install leaves this feature off; the publishing test expects it on.
            Assert.False(InSite(url, c => RootWebHasFeature(c, "94c94ca6-b32f-4da9-a9e3-1f3d343d7ecb")));
            Assert.Equal("new", Ioc.Resolve<AppLifeCycleManager>().GetAllSitecollections().Single(x => x.Url == url).Status);

            // With the admin token, uninstall goes through: the scriptloader is gone and the site
            // leaves the app's list.
            Assert.StartsWith("200", OpenPage("?SPHostUrl=" + HttpUtility.UrlEncode(url) + "&uninstall=true", token: admin));

            Assert.Null(InSite(url, Scriptloader));
            Assert.DoesNotContain(Ioc.Resolve<AppLifeCycleManager>().GetAllSitecollections(), x => x.Url == url);
        }

        [Fact]
        public void An_install_queued_while_the_sites_install_runs_is_carried_out_after_it()
        {
            var url = SeedSite("twice", false);
            var tasks = Ioc.Resolve<ISitecollectionTaskManager>();
            // Each read uses a new database context, so it sees the values the worker has
            // committed rather than a cached entity.
            Func<int, SitecollectionTaskQueue> read = id =>
            {
                using (var dal = new MeldeviaContainer())
                {
                    return dal.SitecollectionTaskQueue.Find(id);
                }
            };
            using (new SignedInRequest("http://127.0.0.1:8080/"))
            {
                var first = tasks.EnqueueInstall(url).Id;
                // The first install is picked up by the background worker; the test polls every 10
                // ms for up to 30 seconds until it has started.
                SpinWait.SpinUntil(() => { Thread.Sleep(10); return read(first).Started != null; }, 30000);
                int second;
                // The stub store's private static lock is taken by reflection. While the test
                // holds it, the running install's SharePoint calls wait, so the second task is
                // queued during the first.
                lock (typeof(ClientContext).Assembly.GetType("Stubs.SharePoint.SharePointStore").GetField("Lock", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
                {
                    // The first install waits for SharePoint while the queue's worker finds the second.
                    second = tasks.EnqueueInstall(url).Id;
                    // The two-second hold gives the worker time to find the second task before the
                    // first can go on.
                    Thread.Sleep(2000);
                }

                // Polls every 200 ms for up to 60 seconds. The second install must end, and end at
                // progress 100, which shows it ran after the first rather than being dropped.
                Assert.True(SpinWait.SpinUntil(() => { Thread.Sleep(200); return read(second).Ended != null; }, 60000));
                Assert.Equal(100, read(second).Progress);
            }
        }

        [Fact]
        public void Publishing_site_gets_the_publishing_template_and_the_web_parts()
        {
            var url = SeedSite("publishing", true);
            var tasks = Ioc.Resolve<ISitecollectionTaskManager>();

            SitecollectionTaskQueue task;
            using (new SignedInRequest("http://127.0.0.1:8080/"))
            {
                tasks.EnqueueInstall(url);
                task = tasks.ProcessTaskQueueBlocking(url);
            }
            Assert.True(task.Progress == 100, task.Message);

            // The publishing site gets the feature that the plain install left off.
            Assert.True(InSite(url, c => RootWebHasFeature(c, "94c94ca6-b32f-4da9-a9e3-1f3d343d7ecb")));
            var gallery = InSite(url, c =>
            {
                // Lists the gallery's files, then loads each file's list item separately to read
                // its fields. The result is a dictionary from file URL to Group + " " +
                // QuickAddGroups.
                var files = c.Web.GetFolderByServerRelativeUrl("/sites/publishing/_catalogs/wp").Files;
                c.Load(files);
                c.ExecuteQueryRetry();
                return files.ToList().ToDictionary(x => x.ServerRelativeUrl, x =>
                {
                    c.Load(x.ListItemAllFields);
                    c.ExecuteQueryRetry();
                    return x.ListItemAllFields["Group"] + " " + x.ListItemAllFields["QuickAddGroups"];
                });
            });
            // Traced: Group "Meldevia", a space, then QuickAddGroups ";#Meldevia;#".
            Assert.Equal("Meldevia ;#Meldevia;#", gallery["/sites/publishing/_catalogs/wp/MeldeviaFaq.webpart"]);
            Assert.Equal("Meldevia ;#Meldevia;#", gallery["/sites/publishing/_catalogs/wp/MeldeviaNoticeboard.webpart"]);

            var publishing = new Guid("f6924d36-2fa8-4f0b-b16d-06b7250180fa");
            // DisableFeature returns nothing, so the lambda returns 0 to fit InSite's Func.
            InSite(url, c => { c.Site.DisableFeature(publishing); return 0; });
            Assert.False(InSite(url, c => c.Site.EnsureProperty(s => s.Features).Any(f => f.DefinitionId == publishing)));
        }

        [Fact]
        public void Install_on_a_missing_site_or_a_database_of_another_application_reports_a_problem()
        {
            var tasks = Ioc.Resolve<ISitecollectionTaskManager>();
            tasks.EnqueueInstall(Tenant + "/sites/missing");
            // A site that is not in the state does not throw; the task is flagged as having had
            // problems.
            Assert.True(tasks.ProcessTaskQueueBlocking(Tenant + "/sites/missing").SiteCollectionHadProblems);

            var url = SeedSite("foreign", false);
            using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
            {
                // A second active web application in the database makes the install refuse the
                // site, with progress -1 and the message below.
                unitOfWork.GetRepository<MeldeviaWebApplication>().Add(new MeldeviaWebApplication { SiteName = "Another Meldevia", Status = "active", Updated = DateTime.UtcNow });
                unitOfWork.SaveChanges();
                try
                {
                    tasks.EnqueueInstall(url);
                    var task = tasks.ProcessTaskQueueBlocking(url);
                    Assert.Equal(-1, task.Progress);
                    Assert.Equal("The database doesnot belong to the current meldevia application", task.Message);
                }
                finally
                {
                    // The row is not deleted but set to "merged", so later tests no longer see a
                    // second active application.
                    unitOfWork.GetRepository<MeldeviaWebApplication>().Query().Single(x => x.SiteName == "Another Meldevia").Status = "merged";
                    unitOfWork.SaveChanges();
                }
            }
            // The refused install left no scriptloader on the site.
            Assert.Null(InSite(url, Scriptloader));
        }

        [Fact]
        public void Client_side_feature_toggles_come_from_app_settings_and_enable_sets_the_scriptloader()
        {
            var settings = new TestSettings()
                .With("clientSideFeatureToggle:NewSearch", "true")
                .With("clientSideFeatureToggle:CDNType-Default-Bundles", "cdn")
                .With("clientSideFeatureToggle:CDNType-Default-Fonts", "cdn")
                .With("clientSideFeatureToggle:CDNType-Local-Bundles", "local");
            // The settings instance is registered only in this child scope, so only resolutions
            // from the scope see it.
            using (var scope = Ioc.Container.BeginLifetimeScope(x => x.RegisterInstance<IAppSettingsManager>(settings)))
            {
                // Each toggle comes out as "\"Key\" : \"value\"". With no CDNType set, the Default
                // entries give Bundles and Fonts "cdn", and NewSearch passes through as it is.
                Assert.Equal(new[] { "\"Bundles\" : \"cdn\"", "\"Fonts\" : \"cdn\"", "\"NewSearch\" : \"true\"" }, scope.Resolve<AppLifeCycleManager>().GetClientSideFeatureToggles().OrderBy(x => x));
                settings.With("clientSideFeatureToggle:CDNType", "Local");
                // With CDNType "Local", Bundles takes the Local entry ("local") while Fonts, which
                // has no Local entry, keeps the Default "cdn"; CDNType itself is listed too. The
                // same settings instance is changed, so a new resolve sees it.
                Assert.Equal(new[] { "\"Bundles\" : \"local\"", "\"CDNType\" : \"Local\"", "\"Fonts\" : \"cdn\"", "\"NewSearch\" : \"true\"" }, scope.Resolve<AppLifeCycleManager>().GetClientSideFeatureToggles().OrderBy(x => x));

                var url = SeedSite("enable", false);
                using (new SignedInRequest("http://127.0.0.1:8080/"))
                {
                    // The dictionary passed to EnableApp becomes the MeldeviaScriptLoaderVars JSON
                    // at the start of the script. A missing site gives false rather than throwing.
                    Assert.True(scope.Resolve<AppLifeCycleManager>().EnableApp(url, new System.Collections.Generic.Dictionary<string, object> { { "Theme", "Dark" } }));
                    Assert.False(scope.Resolve<AppLifeCycleManager>().EnableApp(Tenant + "/sites/missing", null));
                }
                var script = InSite(url, c => Scriptloader(c).ScriptBlock);
                Assert.StartsWith("var MeldeviaScriptLoaderVars = {\"Theme\":\"Dark\"};", script);
                Assert.Contains("meldeviaClientSideFeatureToggles = {", script);
            }
        }

        [Fact]
        public void Tenant_search_configuration_is_imported_from_the_sites_file()
        {
            using (new SignedInRequest("http://127.0.0.1:8080/"))
            {
                Ioc.Resolve<AppLifeCycleManager>().ImportSearchConfiguration();
            }

            // Reads the stub's state file from the DataDirectory. The tenant-level entry under
            // SPSiteSubscription must hold a property named W365ValidTo.
            var state = JObject.Parse(System.IO.File.ReadAllText(Path.Combine((string)AppDomain.CurrentDomain.GetData("DataDirectory"), "SharePoint.json")));
            Assert.Contains("<d3p1:Name>W365ValidTo</d3p1:Name>", (string)state["searchConfigurations"]["SPSiteSubscription"]);
        }

        [Fact]
        public void Admin_page_redirects_to_the_tenant_site_and_clears_the_cache()
        {
            // With neither SPHostUrl nor a user, the page redirects to itself with the tenant root
            // as SPHostUrl, url-encoded with lower-case escapes.
            Assert.Equal("http://127.0.0.1:8080/Base/Pages/Briretro.aspx?SPHostUrl=https%3a%2f%2fmeldevia.sharepoint.localhost%2f", OpenPage(""));

            // The page gets only this principal; the token TokenWithRole returns is not used.
            var principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("http://schemas.microsoft.com/identity/claims/tenantid", Guid.NewGuid().ToString()), new Claim(ClaimTypes.Upn, "adele@meldevia.onmicrosoft.com") }, "test"));
            SiteFixture.TokenWithRole("adele@meldevia.onmicrosoft.com", MeldeviaRole.Admin_Global_Admin);
            // The cache is kept per tenant, so the entries are added under this principal's tenant
            // id.
            Thread.CurrentPrincipal = principal;
            var cache = Ioc.Resolve<ICacheManager>();
            cache.AddOrUpdate("Faq:View:1", "a", TimeSpan.FromMinutes(5));
            cache.AddOrUpdate("Faq:View:2", "b", TimeSpan.FromMinutes(5));

            Assert.StartsWith("200", OpenPage("?SPHostUrl=" + HttpUtility.UrlEncode(Tenant + "/") + "&clearCache=true", principal));

            // OpenPage leaves its own user on the thread, so the principal is set again to read
            // the same tenant's cache; it is cleared afterwards for the next tests.
            Thread.CurrentPrincipal = principal;
            Assert.Null(cache.Get("Faq:View:1"));
            Assert.Null(cache.Get("Faq:View:2"));
            Thread.CurrentPrincipal = null;
        }

        [Fact]
        public void Page_methods_give_the_tabs_of_the_signed_in_users_roles_and_the_picture_url()
        {
            var patti = AvaliableTabsOf("patti@meldevia.onmicrosoft.com");
            // A user with no role gets none of the four tabs.
            Assert.False(patti.IsModulesTabAvailable || patti.IsCustomModulesTabAvailable || patti.IsAdminTabAvailable || patti.IsAnalyticsTabAvailable);

            SiteFixture.TokenWithRole("patti@meldevia.onmicrosoft.com", MeldeviaRole.MeldeviaSiteAdmin);
            var tabs = AvaliableTabsOf("patti@meldevia.onmicrosoft.com");
            // Once given the site admin role, the same user gets the admin and analytics tabs
            // only.
            Assert.Equal(new[] { false, false, true, true }, new[] { tabs.IsModulesTabAvailable, tabs.IsCustomModulesTabAvailable, tabs.IsAdminTabAvailable, tabs.IsAnalyticsTabAvailable });

            // The picture comes from the app's own profileimage endpoint with both values escaped;
            // the trailing slash of the host URL passed in does not appear in it.
            Assert.Equal("http://127.0.0.1:8080/api/meldevia/365/profileimage?accountName=adele%40meldevia.onmicrosoft.com&spHostUrl=https%3a%2f%2fmeldevia.sharepoint.localhost",
                AdminPage.getUserProfilePicture("adele@meldevia.onmicrosoft.com", Tenant + "/"));
        }

        private static AvaliableTabs AvaliableTabsOf(string user)
        {
            // A page method call carrying the user's token. The token is validated first so
            // avaliableTabs sees that user.
            using (new SignedInRequest("http://127.0.0.1:8080/Base/Pages/Briretro.aspx/avaliableTabs", "Authorization: Bearer " + SignedInRequest.Token(user)))
            {
                Assert.True(Ioc.Resolve<ISharepointContextFactory>().ValidateToken());
                return AdminPage.avaliableTabs();
            }
        }
    }
}
