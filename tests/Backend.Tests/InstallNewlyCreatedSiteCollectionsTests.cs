/*
 * Tests the timer job that installs BusinessApp site collections. Helpers create a real site
 * collection through the tenant admin context and seed a SiteRepository record and a BA_Site. They
 * then run the job the way the runner does, optionally with an HttpListener collecting webhook
 * posts. In these tests each run moves a repository one status further, for example
 * CreatingSiteCollection to InstallingSitecollection to Installed, so several tests call Execute
 * more than once. Results are read back from the database, the SharePoint.json state file, the
 * site's features, the tenant and the .eml files in the mail folder. Other cases cover a timed-out
 * site and a failing install step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using SiteRepositoryManager.BLL.Timers;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class InstallNewlyCreatedSiteCollectionsTests
    {
        /// <summary>
        /// Site-scoped feature definition id that HasPublishing looks for.
        /// </summary>
        private static readonly Guid PublishingFeature = new Guid("f6924d36-2fa8-4f0b-b16d-06b7250180fa");

        /// <summary>
        /// Runs once, before the first test of the class uses the job.
        /// </summary>
        static InstallNewlyCreatedSiteCollectionsTests()
        {
            // What the host gives the application: a site name and the host that runs background work items.
            Stubs.MonoHost.BackgroundWorkHost.Register();
            // SiteName is a static property, so SetValue is called with a null target.
            typeof(System.Web.Hosting.HostingEnvironment).GetProperty("SiteName").SetValue(null, "Meldevia tests");
        }

        /// <summary>
        /// Takes the fixture only so that the shared site is set up first.
        /// </summary>
        public InstallNewlyCreatedSiteCollectionsTests(SiteFixture site)
        {
        }

        /// <summary>
        /// "ba" plus the first 8 of the 32 hex digits of a Guid in "N" format. This gives each test
        /// its own site, such as .../sites/ba1f2e3d4c.
        /// </summary>
        private static string NewUrl()
        {
            return "https://meldevia.sharepoint.localhost/sites/ba" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>The site collection SharePoint made for the BusinessApp site.</summary>
        private static void CreateSiteCollection(string url)
        {
            // CreateSite is only queued. ExecuteQuery sends it to the admin endpoint.
            using (var adminContext = Ioc.Resolve<ISharepointContextFactory>().GetAppOnlyAdminClientContext())
            {
                new Tenant(adminContext).CreateSite(new SiteCreationProperties { Url = url, Owner = "adele@meldevia.onmicrosoft.com", Title = "Project", Template = "STS#0" });
                adminContext.ExecuteQuery();
            }
        }

        /// <summary>
        /// The saved entity is returned so that a test can compare its Id with the web site record
        /// the job writes.
        /// </summary>
        private static SiteRepository AddRepository(string url, RepositoryStatus status, RepositoryConfig config)
        {
            using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
            {
                var repository = new SiteRepository { Url = url, Type = RepositoryType.BusinessApp, Status = status, StatusLastChanged = DateTimeOffset.Now, RepositoryConfig = config };
                unitOfWork.GetRepository<SiteRepository>().Add(repository);
                unitOfWork.SaveChanges();
                return repository;
            }
        }

        /// <summary>
        /// Ensures the requester as a principal, then saves a BA_Site in Creating status with a
        /// "Requested" history entry and returns its Id.
        /// </summary>
        private static int AddSite(string url, DateTime statusLastChanged)
        {
            var requester = Ioc.Resolve<IPrincipalManager>().EnsurePrincipal(new PrincipalDto { LoginName = "i:0#.f|membership|adele@meldevia.onmicrosoft.com", DisplayName = "Adele", Email = "adele@meldevia.onmicrosoft.com", Type = PrincipalType.User });
            using (var unitOfWork = Ioc.Resolve<IBusinessAppUnitOfWork>())
            {
                // The name is "Project" plus the last url segment, for example "Project
                // ba1f2e3d4c". Mail later finds the message by this name.
                var site = new BA_Site { Name = "Project " + url.Substring(url.LastIndexOf('/') + 1), Url = url };
                site.SetStatus(SiteStatus.Creating, new BA_Principal { PrincipalId = requester.PrincipalID }, "Requested");
                // Assigned after SetStatus, so the caller's time is the one saved whatever
                // SetStatus writes.
                site.StatusLastChanged = statusLastChanged;
                unitOfWork.GetRepository<BA_Site>().Add(site);
                unitOfWork.SaveChanges();
                return site.Id;
            }
        }

        /// <summary>
        /// Reads through a new unit of work each time, so the status reflects the job's latest
        /// save.
        /// </summary>
        private static SiteRepository Repository(string url)
        {
            using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
            {
                return unitOfWork.GetRepository<SiteRepository>().Query().Single(x => x.Url == url);
            }
        }

        private static BA_Site Site(int id)
        {
            using (var unitOfWork = Ioc.Resolve<IBusinessAppUnitOfWork>())
            {
                // History is loaded with the site so the tests can read it after the unit of work
                // is disposed.
                return unitOfWork.GetRepository<BA_Site>().Query(x => x.History).Single(x => x.Id == id);
            }
        }

        /// <summary>
        /// Loads the site's features and looks for the publishing definition id.
        /// </summary>
        private static bool HasPublishing(string url)
        {
            using (var clientContext = Ioc.Resolve<ISharepointContextFactory>().GetAppOnlyClientContext(url))
            {
                clientContext.Load(clientContext.Site.Features);
                clientContext.ExecuteQuery();
                return clientContext.Site.Features.Any(x => x.DefinitionId == PublishingFeature);
            }
        }

        private static string Mail(string siteName)
        {
            // The mail folder is resolved relative to the test binaries.
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../.local/mail");
            // Returns null when no mail mentions the site, and throws when more than one does.
            return Directory.GetFiles(folder, "*.eml").Select(System.IO.File.ReadAllText).SingleOrDefault(x => x.Contains(siteName));
        }

        /// <summary>Runs the job as the runner does: with a request of the application's root, not a user's.</summary>
        private static void Execute()
        {
            // The root url gives the job an application request, not a user page.
            using (new SignedInRequest("http://127.0.0.1:8080/"))
            {
                Ioc.Resolve<InstallNewlyCreatedSiteCollectionsTimerjob>().Execute();
            }
        }

        /// <summary>Runs the job with the webhook receiver listening; returns the webhooks' bodies.</summary>
        private static async Task<string> ExecuteReceivingWebhooks()
        {
            // Listens on port 8092 under /webhooks/ while the job runs. Each received request's
            // body is appended and its response closed, then the next receive is armed. The loop
            // ends when the job finishes before another request arrives. Bodies are concatenated
            // without a separator.
            using (var webhooks = new HttpListener())
            {
                webhooks.Prefixes.Add("http://127.0.0.1:8092/webhooks/");
                webhooks.Start();
                // Execute is synchronous, so it runs on the thread pool to leave this method free
                // to accept requests.
                var run = Task.Run(() => Execute());
                var bodies = "";
                var received = webhooks.GetContextAsync();
                while (await Task.WhenAny(received, run) == received)
                {
                    bodies += new StreamReader(received.Result.Request.InputStream).ReadToEnd();
                    // Closing the response completes the request for the job's sender.
                    received.Result.Response.Close();
                    received = webhooks.GetContextAsync();
                }
                // Awaiting the run rethrows any exception the job raised.
                await run;
                return bodies;
            }
        }

        [Fact]
        public async Task New_site_collection_is_installed_with_sharing_web_site_and_role_definitions()
        {
            var url = NewUrl();
            CreateSiteCollection(url);
            // ExternalSharing true is checked at the end as ExternalUserSharingOnly on the tenant.
            var config = new RepositoryConfig { ExternalSharing = true, LCID = 1033 };
            config.RoleDefinitions.Add(new RepositoryRoleDefinition { Name = "Project member", Description = "Edits", BasePermissions = "ViewListItems, EditListItems" });
            var repository = AddRepository(url, RepositoryStatus.CreatingSiteCollection, config);
            var siteId = AddSite(url, DateTime.Now);

            // The first run sends the webhook and moves the repository to
            // InstallingSitecollection. The second run, without a listener, installs it.
            var webhook = await ExecuteReceivingWebhooks();
            Assert.Equal(RepositoryStatus.InstallingSitecollection, Repository(url).Status);
            Execute();

            // The trailing comma keeps a longer id with the same prefix from matching.
            Assert.Contains("\"SiteId\":" + siteId + ",", webhook);
            Assert.Contains("\"EventName\":\"BusinessAppSharePointSiteCollectionActivatingEvent\"", webhook);
            Assert.Equal(RepositoryStatus.Installed, Repository(url).Status);
            using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
            {
                var webSite = unitOfWork.GetRepository<SiteRepositoryWebSite>().Query(x => x.Repository).Single(x => x.Url == url);
                Assert.Equal(repository.Id, webSite.Repository.Id);
                using (var clientContext = Ioc.Resolve<ISharepointContextFactory>().GetAppOnlyClientContext(url))
                {
                    clientContext.Load(clientContext.Web, x => x.Id);
                    clientContext.ExecuteQuery();
                    Assert.Equal(clientContext.Web.Id, webSite.SharePointWebId);
                }
            }
            // Reads the SharePoint.json state file from the DataDirectory to check the site's
            // custom actions and role definitions.
            var state = JObject.Parse(System.IO.File.ReadAllText(Path.Combine((string)AppDomain.CurrentDomain.GetData("DataDirectory"), "SharePoint.json")));
            Assert.Contains(state["sites"].Single(x => (string)x["url"] == url)["userCustomActions"], x => ((string)x["scriptBlock"] ?? "").Contains("meldeviaInject("));
            var roleDefinition = state["sites"].Single(x => (string)x["url"] == url)["roleDefinitions"].Single(x => (string)x["name"] == "Project member");
            // Both sides are sorted, so the order in the file does not matter.
            Assert.Equal(new[] { "EditListItems", "ViewListItems" }, roleDefinition["basePermissions"].Values<string>().OrderBy(x => x));
            using (var adminContext = Ioc.Resolve<ISharepointContextFactory>().GetAppOnlyAdminClientContext())
            {
                Assert.Equal(SharingCapabilities.ExternalUserSharingOnly, new Tenant(adminContext).GetSitePropertiesByUrl(url, false).SharingCapability);
            }
        }

        [Fact]
        public async Task Publishing_is_activated_before_the_install_and_the_site_installed()
        {
            var url = NewUrl();
            CreateSiteCollection(url);
            AddRepository(url, RepositoryStatus.CreatingSiteCollection, new RepositoryConfig { EnablePublishing = true, LCID = 1033 });
            AddSite(url, DateTime.Now);

            await ExecuteReceivingWebhooks();

            // After the first run the repository waits in ActivatingPublishing. SpinUntil polls
            // for up to 20000 ms, that is 20 s, until the feature appears. Two more runs then
            // reach InstallingSitecollection and Installed.
            Assert.Equal(RepositoryStatus.ActivatingPublishing, Repository(url).Status);
            Assert.True(SpinWait.SpinUntil(() => HasPublishing(url), 20000));
            Execute();
            Assert.Equal(RepositoryStatus.InstallingSitecollection, Repository(url).Status);
            Execute();
            Assert.Equal(RepositoryStatus.Installed, Repository(url).Status);
        }

        [Fact]
        public void Webhook_that_cannot_be_delivered_is_logged_and_the_site_installed()
        {
            var url = NewUrl();
            CreateSiteCollection(url);
            AddRepository(url, RepositoryStatus.CreatingSiteCollection, new RepositoryConfig { LCID = 1033 });
            AddSite(url, DateTime.Now);
            // Captures trace output in memory. The listener is removed in finally so that later
            // tests do not keep writing into it.
            var log = new StringWriter();
            var listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            try
            {
                // Nothing listens for webhooks here, so delivery fails, yet two runs still reach
                // Installed.
                Execute();
                Execute();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Equal(RepositoryStatus.Installed, Repository(url).Status);
            // The logged url has no trailing slash.
            Assert.Contains("could not be delivered to 'http://127.0.0.1:8092/webhooks'", log.ToString());
        }

        [Fact]
        public void Site_without_site_collection_for_two_hours_is_set_to_error_and_mailed()
        {
            var url = NewUrl();
            // Neither site has a site collection. Only the site three hours old passes the
            // two-hour limit: 3 > 2 gives Error, while the one-hour site (1 < 2) stays Creating.
            var waiting = AddSite(NewUrl(), DateTime.Now.AddHours(-1));
            var siteId = AddSite(url, DateTime.Now.AddHours(-3));

            Execute();

            var site = Site(siteId);
            Assert.Equal(SiteStatus.Error, site.Status);
            // The url is cleared to an empty string on timeout.
            Assert.Equal("", site.Url);
            Assert.Equal("SharePoint Sitecollection creation timed out.", site.History.OrderBy(x => x.Id).Last().Message);
            // The mail found by site name must contain the requester's address.
            Assert.Contains("adele@meldevia.onmicrosoft.com", Mail(site.Name));
            Assert.Equal(SiteStatus.Creating, Site(waiting).Status);
        }

        [Fact]
        public void Failing_install_step_sets_error_deletes_the_site_collection_and_mails()
        {
            var url = NewUrl();
            CreateSiteCollection(url);
            var config = new RepositoryConfig { LCID = 1033 };
            // The unknown permission makes the role definition step fail. The repository starts at
            // InstallingSitecollection, so one run reaches that step.
            config.RoleDefinitions.Add(new RepositoryRoleDefinition { Name = "Broken", BasePermissions = "NoSuchPermission" });
            AddRepository(url, RepositoryStatus.InstallingSitecollection, config);
            var siteId = AddSite(url, DateTime.Now);

            Execute();

            var site = Site(siteId);
            Assert.Equal(SiteStatus.Error, site.Status);
            Assert.StartsWith("Failed to install site collection '" + url + "'", site.History.OrderBy(x => x.Id).Last().Message);
            // The failed site collection must no longer exist in SharePoint.
            Assert.False(Ioc.Resolve<BusinessApp.BLL.Managers.ISharePointSiteManager>().DoesSharePointSiteExist(url));
            // The requester's address must appear inside angle brackets in the mail.
            Assert.Contains("<adele@meldevia.onmicrosoft.com>", Mail(site.Name));
        }
    }
}
