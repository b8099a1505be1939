using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Reflection;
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
            // Mono's System.Web puts its own configuration system in place when the first HttpContext is made, and outside a
            // hosted site that one reads nothing: the test's configuration system is put back after that first time.
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var testConfigSystem = configSystem.GetValue(null);
            new SignedInRequest("http://127.0.0.1:8080/").Dispose();
            configSystem.SetValue(null, testConfigSystem);
            var dataDirectory = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(dataDirectory);
            AppDomain.CurrentDomain.SetData("DataDirectory", dataDirectory);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SharePoint.json"), Path.Combine(dataDirectory, "SharePoint.json"));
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
