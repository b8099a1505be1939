using System;
using System.IO;
using System.Net.Http;
using System.Web.Http;
using GUI.Web;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The program as Global joins it: container, routes and filters, served in memory.
    /// </summary>
    public class SiteFixture
    {
        public SiteFixture()
        {
            var dataDirectory = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(dataDirectory);
            AppDomain.CurrentDomain.SetData("DataDirectory", dataDirectory);
            var config = new HttpConfiguration();
            Global.Register(config);
            config.EnsureInitialized();
            Client = new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://127.0.0.1:8080/") };
        }

        public HttpClient Client { get; }
    }

    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
