using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.WebApiFilters;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using GUI.Web;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The program as Global joins it: container, routes and filters, served in memory.
    /// </summary>
    public class SiteFixture
    {
        /// <summary>
        /// Must match the LoginName the site reads from SharePoint for a user, or the role lands on
        /// another principal.
        /// </summary>
        private const string SharePointLoginPrefix = "i:0#.f|membership|";

        public SiteFixture()
        {
            // Mono's System.Web puts its own configuration system in place when the first HttpContext is made, and outside a
            // hosted site that one reads nothing: the test's configuration system is put back after that first time.
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var testConfigSystem = configSystem.GetValue(null);
            // Making and disposing one request triggers that swap now, before anything reads
            // configuration.
            new SignedInRequest("http://127.0.0.1:8080/").Dispose();
            configSystem.SetValue(null, testConfigSystem);
            // A fresh data directory per fixture, so the SharePoint state starts from the output
            // folder's copy on every run.
            var dataDirectory = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(dataDirectory);
            AppDomain.CurrentDomain.SetData("DataDirectory", dataDirectory);
            // The file is copied rather than used in place, because SeedSharePoint rewrites it.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SharePoint.json"), Path.Combine(dataDirectory, "SharePoint.json"));
            var config = new HttpConfiguration();
            // Two configurations come from the same Register, so removing a filter from one leaves
            // the other whole.
            Global.Register(config);
            config.EnsureInitialized();
            Client = new HttpClient(new HostedRequest { InnerHandler = new HttpServer(config) }) { BaseAddress = new Uri("http://127.0.0.1:8080/") };
            var licensed = new HttpConfiguration();
            Global.Register(licensed);
            // Single throws unless exactly one LicenseCheckFilter is registered.
            licensed.Filters.Remove(licensed.Filters.Single(x => x.Instance is LicenseCheckFilter).Instance);
            licensed.EnsureInitialized();
            Licensed = new HttpClient(new HostedRequest { InnerHandler = new HttpServer(licensed) }) { BaseAddress = new Uri("http://127.0.0.1:8080/") };
        }

        /// <summary>The site as a client reaches it.</summary>
        public HttpClient Client { get; }

        /// <summary>The same configuration less only the licence filter: requests begin behind the licence check.</summary>
        public HttpClient Licensed { get; }

        /// <summary>Sends a request behind the licence check (Licensed) with the user's or app's token, a JSON body when given.</summary>
        public async Task<(HttpStatusCode Status, JToken Body)> Send(HttpMethod method, string url, string token = null, object body = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (token != null)
            {
                request.Headers.Add("Authorization", "Bearer " + token);
            }
            if (body != null)
            {
                request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            }
            var response = await Licensed.SendAsync(request);
            // A missing or empty body gives a null Body. Any other body must be JSON, or Parse
            // throws.
            var text = response.Content == null ? "" : await response.Content.ReadAsStringAsync();
            return (response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }

        /// <summary>Gives the user (its principal made when missing) the Meldevia role, and returns a token of the user.</summary>
        public static string TokenWithRole(string upn, MeldeviaRole role)
        {
            using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
            {
                // The principal is made when missing, and the role row is added only when absent,
                // so repeated calls for the same user and role add nothing.
                var principal = Ioc.Resolve<PrincipalManager>().EnsurePrincipal(new PrincipalDto { LoginName = SharePointLoginPrefix + upn, Type = PrincipalType.User });
                if (!unitOfWork.GetRepository<PrincipalRole>().Query().Any(x => x.PrincipalID == principal.PrincipalID && x.Role == role.ToString()))
                {
                    unitOfWork.GetRepository<PrincipalRole>().Add(new PrincipalRole { PrincipalID = principal.PrincipalID, Role = role.ToString() });
                    unitOfWork.SaveChanges();
                }
            }
            return SignedInRequest.Token(upn);
        }

        /// <summary>Changes the SharePoint stand-in's state file (seeding sites, users, lists...); the stand-in reloads it.</summary>
        public static void SeedSharePoint(Action<JObject> change)
        {
            // Writes the file in this fixture's DataDirectory, not the one in the output folder.
            var path = Path.Combine((string)AppDomain.CurrentDomain.GetData("DataDirectory"), "SharePoint.json");
            var state = JObject.Parse(File.ReadAllText(path));
            change(state);
            File.WriteAllText(path, state.ToString());
        }

        /// <summary>Gives each request the HttpContext the host would make of it (URL and headers), as IIS does.</summary>
        private class HostedRequest : DelegatingHandler
        {
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // HttpRequestMessage keeps content headers such as Content-Type apart; both sets
                // go to the HttpContext, with values of one name joined by ", ".
                var headers = request.Headers.Concat(request.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>())
                    .Select(x => x.Key + ": " + string.Join(", ", x.Value)).ToArray();
                // Web API reads MS_IsLocal to tell a local request, and the in-memory server has
                // no connection to ask.
                request.Properties["MS_IsLocal"] = new Lazy<bool>(() => true);
                // The context lives until the response is produced, then is cleared.
                using (new SignedInRequest(request.RequestUri.ToString(), headers))
                {
                    return await base.SendAsync(request, cancellationToken);
                }
            }
        }
    }

    /// <summary>
    /// All classes marked [Collection("Site")] share one SiteFixture, made once.
    /// </summary>
    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
