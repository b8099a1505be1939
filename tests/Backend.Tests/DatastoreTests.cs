using System;
using Briretro.BLL.Controllers;
using Briretro.BLL.Datastore;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Microsoft.SharePoint.Client;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class DatastoreTests
    {
        public DatastoreTests(SiteFixture site)
        {
        }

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
        public void Default_datastore_and_the_datastore_route_create_the_site_and_save_its_url()
        {
            using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
            {
                unitOfWork.GetRepository<Version_Sitecollections>().Add(new Version_Sitecollections { Url = "https://meldevia.sharepoint.localhost/", Status = "installed" });
                unitOfWork.SaveChanges();
            }

            Assert.True(Ioc.Resolve<CreateDefaultDatastore>().CreateIfNotExists());
            Assert.Equal("MeldeviaData", SiteTitle("https://meldevia.sharepoint.localhost/sites/MeldeviaData"));
            Assert.Equal("https://meldevia.sharepoint.localhost/sites/MeldeviaData", Ioc.Resolve<IDatastoreConfiguration>().GetSavedUrl());

            Ioc.Resolve<DatastoreController>().Create("https://meldevia.sharepoint.localhost/sites/MeldeviaData2", "megan@meldevia.onmicrosoft.com");

            Assert.Equal("MeldeviaData", SiteTitle("https://meldevia.sharepoint.localhost/sites/MeldeviaData2"));
            Assert.Equal("https://meldevia.sharepoint.localhost/sites/MeldeviaData2", Ioc.Resolve<IDatastoreConfiguration>().GetSavedUrl());
            var configuration = Ioc.Resolve<IConfigurationManager>();
            Assert.Equal("megan@meldevia.onmicrosoft.com", configuration.GetMeldeviaConfiguration(false, true).Root.Element("Briretro").Element("DataStore").Element("owner").Value);
            Assert.Null(configuration.GetMeldeviaConfiguration().Root.Element("Briretro").Element("DataStore").Element("owner"));
        }

        [Fact]
        public void Datastore_url_must_be_http()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => Ioc.Resolve<DatastoreController>().Create("meldevia.sharepoint.localhost/sites/x"));
        }
    }
}
