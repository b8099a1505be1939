/*
 * Checks the cache manager resolved from Ioc, which keeps separate entries per tenant taken from
 * the tenantid claim on Thread.CurrentPrincipal. One test shows that ExecuteCached runs its
 * function once until the key is removed. The other shows that RemoveAll clears only the current
 * tenant's matching keys, keeps SharePoint context keys and the translations cache, and posts a
 * CacheClearedEvent to a webhook listener. It also shows that a manager with a Redis key suffix
 * counts only its own entries.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class CacheTests
    {
        /// <summary>
        /// The fixture is accepted but not kept; the tests reach the cache only through Ioc.
        /// </summary>
        public CacheTests(SiteFixture site)
        {
        }

        private static void SignInToTenant(string tenantId)
        {
            // Replaces the current principal with one whose only claim is the tenant id. The
            // non-empty authentication type "test" makes the identity count as authenticated.
            Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("http://schemas.microsoft.com/identity/claims/tenantid", tenantId) }, "test"));
        }

        [Fact]
        public void Cached_execution_runs_once_and_is_removed()
        {
            // A fresh tenant id keeps keys left by other tests out of this one.
            SignInToTenant(Guid.NewGuid().ToString());
            var cache = Ioc.Resolve<ICacheManager>();
            var runs = 0;
            // Each run increments the counter, so the returned text shows how many times the
            // function actually ran.
            Func<string> func = () => (++runs).ToString();

            var first = cache.ExecuteCached(func, CacheDuration.None, CacheDuration.Medium, "Greeting");
            var second = cache.ExecuteCached(func, CacheDuration.None, CacheDuration.Medium, "Greeting");
            cache.Remove("Greeting");
            var third = cache.ExecuteCached(func, CacheDuration.None, CacheDuration.Medium, "Greeting");

            // The second call is served from the cache ("1"); after Remove the function runs again
            // ("2").
            Assert.Equal(new[] { "1", "1", "2" }, new[] { first, second, third });
        }

        [Fact]
        public async Task Remove_all_keeps_sharepoint_contexts_and_other_tenants_and_fires_the_webhook()
        {
            var otherTenant = Guid.NewGuid().ToString();
            SignInToTenant(otherTenant);
            // An entry under another tenant with the same key, checked at the end to survive this
            // tenant's RemoveAll.
            Ioc.Resolve<ICacheManager>().AddOrUpdate("Faq:View:1", "other", TimeSpan.FromMinutes(5));
            SignInToTenant(Guid.NewGuid().ToString());
            var cache = Ioc.Resolve<ICacheManager>();
            cache.AddOrUpdate("Faq:View:1", "a", TimeSpan.FromMinutes(5));
            cache.AddOrUpdate("Faq:View:2", "b", TimeSpan.FromMinutes(5));
            cache.AddOrUpdate("SPContextKey.site.user", "context", TimeSpan.FromMinutes(5));

            using (var webhooks = new HttpListener())
            {
                webhooks.Prefixes.Add("http://127.0.0.1:8092/webhooks/");
                webhooks.Start();
                // The wait for the webhook request starts before RemoveAll, so the post it
                // triggers is not missed.
                var received = webhooks.GetContextAsync();
                cache.RemoveAll("Faq:View:");
                var request = await received;
                var body = new System.IO.StreamReader(request.Request.InputStream).ReadToEnd();
                // Closing the response answers the webhook call.
                request.Response.Close();
                Assert.Contains("\"EventName\":\"CacheClearedEvent\"", body);
            }

            Assert.Null(cache.Get("Faq:View:1"));
            // The SharePoint context key survives the prefix removal.
            Assert.Equal("context", cache.Get("SPContextKey.site.user").DeserializeValue<string>());
            // Two entries remain counted after the Faq:View: prefix was cleared.
            Assert.Equal(2, cache.GetCacheCount());
            // A manager built with the ":sfx" suffix counts only its own single entry, not those
            // added without the suffix.
            var suffixed = new AzureSaaSCacheManager(Ioc.Resolve<Briretro.BLL.Context.IContextData>(), new TestSettings().With("RedisCacheSuffix", ":sfx"), Ioc.Resolve<ILogger>());
            suffixed.AddOrUpdate("Faq:View:3", "c", TimeSpan.FromMinutes(5));
            Assert.Equal(1, suffixed.GetCacheCount());
            cache.RemoveAll();
            // Keys are cut after their first ':', for example "x:SPContextKey.site.user" becomes
            // "SPContextKey.site.user". Even a full RemoveAll keeps the translations cache and the
            // context key.
            Assert.Equal(new[] { "MeldeviaTranslationsCache", "SPContextKey.site.user" }, cache.GetAllKeys("").Select(x => x.Substring(x.IndexOf(':') + 1)).OrderBy(x => x));
            SignInToTenant(otherTenant);
            // The other tenant's entry is untouched by RemoveAll.
            Assert.Equal("other", Ioc.Resolve<ICacheManager>().Get("Faq:View:1").DeserializeValue<string>());
        }
    }
}
