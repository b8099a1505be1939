/*
 * Tests deploying the modern package to the tenant app catalog and associating modern sites with
 * the app. It calls the shared site's endpoints and reads results back through an app-only client
 * context on the catalog. The constructor adds an app-catalog site to the seeded state, checking
 * for it first because every test instance runs the constructor. Both endpoints answer 403 to a
 * user without the global-admin role and succeed for a user who has it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Hosting;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using PnP.Framework.ALM;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class ModernDeployTests
    {
        private const string AppCatalog = "https://meldevia.sharepoint.localhost/sites/appcatalog";
        private readonly SiteFixture _site;

        public ModernDeployTests(SiteFixture site)
        {
            _site = site;
            SiteFixture.SeedSharePoint(state =>
            {
                // Guard so a second test instance does not add a duplicate catalog site.
                if (!state["sites"].Any(x => (string)x["url"] == AppCatalog))
                {
                    ((JArray)state["sites"]).Add(new JObject { ["url"] = AppCatalog, ["rootWeb"] = new JObject { ["title"] = "Apps", ["template"] = "APPCATALOG#0" } });
                }
            });
        }

        [Fact]
        public void Modern_packages_are_deployed_to_the_tenant_app_catalog_by_global_admins_only()
        {
            // HostingEnvironment.MapPath needs the signed-in request context to resolve
            // "~/Modules". The built package is copied there, overwriting any earlier copy, before
            // the deploy call.
            using (new SignedInRequest("http://127.0.0.1:8080/"))
            {
                var modules = HostingEnvironment.MapPath("~/Modules");
                Directory.CreateDirectory(modules);
                System.IO.File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../GUI/Web/Modules/Meldevia.Modern.sppkg"), Path.Combine(modules, "Meldevia.Modern.sppkg"), true);
            }

            Assert.Equal(HttpStatusCode.Forbidden, _site.Send(HttpMethod.Post, "api/meldevia/365/ClassicModernDeploy/DeployModernPackages", SignedInRequest.Token("deployreader@meldevia.onmicrosoft.com")).Result.Status);
            var deployed = _site.Send(HttpMethod.Post, "api/meldevia/365/ClassicModernDeploy/DeployModernPackages", SiteFixture.TokenWithRole("deployadmin@meldevia.onmicrosoft.com", MeldeviaRole.Admin_Global_Admin)).Result;

            Assert.Equal(HttpStatusCode.OK, deployed.Status);
            // The response holds exactly one package, and the catalog then holds exactly one app,
            // deployed, with the ProductId asserted.
            Assert.Equal("Meldevia Modern", (string)deployed.Body.Single()["Title"]);
            using (var context = Ioc.Resolve<ISharepointContextFactory>().GetAppOnlyClientContext(AppCatalog))
            {
                var app = new AppManager(context).GetAvailable().Single();
                Assert.Equal(new Guid("5b1f3c2e-8a47-4d0e-9c61-2f7e4b8d9a10"), app.ProductId);
                Assert.True(app.Deployed);
                using (new SignedInRequest("http://127.0.0.1:8080/"))
                {
                    // deleteFirst removes the catalog's app of the package's ProductID, so it is added anew
                    var again = Ioc.Resolve<IModernDeployManager>().DeployModernPackages(overwrite: false, deleteFirst: true).Single();
                    // The redeploy yields a new app id, and the catalog afterwards holds only that
                    // new app.
                    Assert.NotEqual(app.Id, again.Id);
                    Assert.Equal(again.Id, new AppManager(context).GetAvailable().Single().Id);
                }
            }
        }

        [Fact]
        public void Associating_modern_sites_saves_the_tenant_properties_and_passes_the_licence_check()
        {
            // Sends the request with no body and returns only the status code, which is all the
            // role check needs.
            Func<string, HttpStatusCode> associate = token =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "api/meldevia/365/ClassicModernDeploy/AssociateModernToMeldevia");
                request.Headers.Add("Authorization", "Bearer " + token);
                return _site.Client.SendAsync(request).Result.StatusCode;
            };

            Assert.Equal(HttpStatusCode.Forbidden, associate(SignedInRequest.Token("deployreader@meldevia.onmicrosoft.com")));
            Assert.Equal(HttpStatusCode.OK, associate(SiteFixture.TokenWithRole("deployadmin@meldevia.onmicrosoft.com", MeldeviaRole.Admin_Global_Admin)));
            using (var context = Ioc.Resolve<ISharepointContextFactory>().GetAppOnlyClientContext(AppCatalog))
            {
                // The association is checked through the MeldeviaAppUrl storage entity on the
                // catalog web, which must equal the configured AppUrl.
                var appUrl = context.Web.GetStorageEntity("MeldeviaAppUrl");
                context.Load(appUrl);
                context.ExecuteQueryRetry();
                Assert.Equal(Ioc.Resolve<IAppSettingsManager>().AppUrl, appUrl.Value);
            }
        }
    }
}
