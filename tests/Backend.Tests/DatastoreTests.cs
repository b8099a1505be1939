/*
 * Integration tests for creating the data store site collection. They run against the shared
 * "Site" fixture. The first test seeds a tenant root record and then creates the default data
 * store directly through the container. It next posts to the datastore create route and checks
 * each resulting site's title, the saved url and where the owner lands in configuration. The
 * second test checks that a url without a scheme is refused.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Briretro.BLL.Datastore;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Microsoft.SharePoint.Client;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// xUnit gives every class in the "Site" collection the same SiteFixture instance and does not
    /// run those classes in parallel with each other.
    /// </summary>
    [Collection("Site")]
    public class DatastoreTests
    {
        private readonly SiteFixture _site;

        public DatastoreTests(SiteFixture site)
        {
            _site = site;
        }

        /// <summary>
        /// Opens an app-only client context for the url and loads only the web's Title. It makes
        /// one round trip before reading the title, which would not be populated without it.
        /// </summary>
        private static string SiteTitle(string url)
        {
            using (var context = Ioc.Resolve<ISharepointContextFactory>().GetAppOnlyClientContext(url))
            {
                context.Load(context.Web, w => w.Title);
                context.ExecuteQueryRetry();
                return context.Web.Title;
            }
        }

        [Fact]
        public async Task Default_datastore_and_the_datastore_route_create_the_site_and_save_its_url()
        {
            using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
            {
                // Seeds the tenant root as an installed site collection and commits it before the
                // default data store is created.
                unitOfWork.GetRepository<Version_Sitecollections>().Add(new Version_Sitecollections { Url = "https://meldevia.sharepoint.localhost/", Status = "installed" });
                unitOfWork.SaveChanges();
            }

            Assert.True(Ioc.Resolve<CreateDefaultDatastore>().CreateIfNotExists());
            Assert.Equal("MeldeviaData", SiteTitle("https://meldevia.sharepoint.localhost/sites/MeldeviaData"));
            Assert.Equal("https://meldevia.sharepoint.localhost/sites/MeldeviaData", Ioc.Resolve<IDatastoreConfiguration>().GetSavedUrl());

            // The query string carries the target url and the owner login. The token has the site
            // collection admin role the route is called with.
            var created = await _site.Send(HttpMethod.Post, "api/meldevia/365/datastore/create?url=https://meldevia.sharepoint.localhost/sites/MeldeviaData2&ownerLogin=megan@meldevia.onmicrosoft.com", SiteFixture.TokenWithRole("megan@meldevia.onmicrosoft.com", MeldeviaRole.Admin_Sitecollections_Admin));

            Assert.Equal(HttpStatusCode.NoContent, created.Status);

            // The second site also gets the title MeldeviaData, while the saved url is replaced by
            // the newer site's url.
            Assert.Equal("MeldeviaData", SiteTitle("https://meldevia.sharepoint.localhost/sites/MeldeviaData2"));
            Assert.Equal("https://meldevia.sharepoint.localhost/sites/MeldeviaData2", Ioc.Resolve<IDatastoreConfiguration>().GetSavedUrl());
            var configuration = Ioc.Resolve<IConfigurationManager>();
            // The owner element appears only in the configuration read with these arguments. The
            // default read on the next line has no owner element.
            Assert.Equal("megan@meldevia.onmicrosoft.com", configuration.GetMeldeviaConfiguration(false, true).Root.Element("Briretro").Element("DataStore").Element("owner").Value);
            Assert.Null(configuration.GetMeldeviaConfiguration().Root.Element("Briretro").Element("DataStore").Element("owner"));
        }

        [Fact]
        public async Task Datastore_url_must_be_http()
        {
            // The url has no scheme. The test checks the exception type reported in the response
            // body rather than the status code.
            var refused = await _site.Send(HttpMethod.Post, "api/meldevia/365/datastore/create?url=meldevia.sharepoint.localhost/sites/x", SiteFixture.TokenWithRole("megan@meldevia.onmicrosoft.com", MeldeviaRole.Admin_Sitecollections_Admin));

            Assert.Equal("System.ArgumentOutOfRangeException", (string)refused.Body["ExceptionType"]);
        }
    }
}
