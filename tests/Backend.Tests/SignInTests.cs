/*
 * Checks how the back end signs users and the app in to SharePoint. Each test either builds a
 * hand-made request whose bearer token comes from the sign-in script and then resolves factories
 * from the container, or calls a route through the shared site fixture. Every hand-made request
 * sits in a using block, because disposing it clears HttpContext.Current and
 * Thread.CurrentPrincipal. The tests in the "Site" collection share one fixture and one database,
 * so each test uses its own user name, session key or GUID.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Briretro.BLL.Cache;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Microsoft.SharePoint.Client;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class SignInTests
    {
        private const string Site = "https://meldevia.sharepoint.localhost/";

        private readonly SiteFixture _site;

        public SignInTests(SiteFixture site)
        {
            _site = site;
        }

        private static SignedInRequest RequestOf(string tokenArguments, params string[] headers)
        {
            // The page URL carries the site itself as SPHostUrl. The caller's headers come first
            // and a freshly minted bearer token is appended. Header names become dictionary keys,
            // so a caller that also passes an Authorization header makes the request constructor
            // throw on the duplicate key.
            return new SignedInRequest(Site + "?SPHostUrl=" + Site, headers.Concat(new[] { "Authorization: Bearer " + SignedInRequest.Token(tokenArguments) }).ToArray());
        }

        private static string CurrentUserOf(ClientContext context)
        {
            // LoginName is filled only once the loaded query has run, so ExecuteQueryRetry has to
            // come between Load and the read.
            context.Load(context.Web.CurrentUser);
            context.ExecuteQueryRetry();
            return context.Web.CurrentUser.LoginName;
        }

        [Fact]
        public async Task Context_route_gives_settings_roles_and_language_of_the_signed_in_user()
        {
            // The role is stored in the database before the token is minted. The route then reads
            // it back as this user's only role, because no other test gives roles to this login.
            var token = SiteFixture.TokenWithRole("contextreader@meldevia.onmicrosoft.com", MeldeviaRole.Modules_Global_Any);

            var context = (await _site.Send(HttpMethod.Get, "api/meldevia/365/context?SPHostUrl=" + Site, token)).Body;

            Assert.Equal(Site, (string)context["TenantUrl"]);
            // The full role list includes roles the user does not hold, such as the admin role,
            // while the next line expects exactly the single role that was granted.
            Assert.Contains("Admin_Global_Admin", context["ServerContext"]["AllMeldeviaRoles"].Values<string>());
            Assert.Equal(new[] { "Modules_Global_Any" }, context["ServerContext"]["RolesForCurrentUser"].Values<string>());
            Assert.Equal("en-us", (string)context["ServerContext"]["CurrentUserLanguage"]);
        }

        [Theory]
        [InlineData("adele@meldevia.onmicrosoft.com --expires-in -3600")]
        [InlineData("adele@meldevia.onmicrosoft.com --foreign-key")]
        [InlineData("adele@meldevia.onmicrosoft.com --tenant-id 00000000-0000-0000-0000-000000000001")]
        [InlineData("adele@meldevia.onmicrosoft.com --aud https://other.sharepoint.localhost/")]
        public void Expired_or_foreign_token_is_refused(string tokenArguments)
        {
            // The four cases are a token that expired an hour ago, one signed with another key,
            // one from another tenant and one for another audience. In every case ValidateToken
            // returns false and GetClientContext throws TokenExpiredException.
            using (RequestOf(tokenArguments))
            {
                var factory = Ioc.Resolve<ISharepointContextFactory>();

                Assert.False(factory.ValidateToken());
                Assert.Throws<TokenExpiredException>(() => factory.GetClientContext());
            }
        }

        [Fact]
        public void User_context_reaches_sharepoint_as_the_user_of_the_token()
        {
            using (RequestOf("adele@meldevia.onmicrosoft.com"))
            using (var context = Ioc.Resolve<ISharepointContextFactory>().GetClientContext())
            {
                // The token's user principal name shows up behind the membership claims prefix.
                Assert.Equal("i:0#.f|membership|adele@meldevia.onmicrosoft.com", CurrentUserOf(context));
            }
        }

        [Theory]
        [InlineData("Authorization: Bearer ")]
        [InlineData("MeldeviaSPToken: ")]
        public void Token_is_sent_to_the_tenants_hosts_only(string header)
        {
            // The host URL adds a suffix to the tenant's domain, so it is not one of the tenant's
            // hosts. Both header forms are tried.
            using (new SignedInRequest(Site + "?SPHostUrl=https://meldevia.sharepoint.localhost.other/", header + SignedInRequest.Token("adele@meldevia.onmicrosoft.com")))
            {
                var factory = Ioc.Resolve<ISharepointContextFactory>();

                // With no URL given, the context would target the foreign host, and this throws.
                // Asking for a tenant host explicitly still works with the same token.
                Assert.Throws<ArgumentException>(() => factory.GetClientContext());
                Assert.Equal("https://meldevia-my.sharepoint.localhost/", factory.GetClientContext("https://meldevia-my.sharepoint.localhost/").Url);
            }
        }

        [Fact]
        public void Tenant_id_that_could_not_be_read_is_read_again()
        {
            // A fresh GUID name is known to nothing, so the first lookup returns an empty string.
            var name = Guid.NewGuid() + ".onmicrosoft.com";
            var www = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../.local/signin/www/");
            Assert.Equal("", Briretro.BLL.Utilities.Utilities.GetTenantID(name));
            try
            {
                // Copying the tenant's openid-configuration under the new name makes the second
                // lookup succeed. This shows that the earlier empty answer was not kept.
                Directory.CreateDirectory(www + name + "/.well-known");
                System.IO.File.Copy(www + "meldevia.onmicrosoft.com/.well-known/openid-configuration", www + name + "/.well-known/openid-configuration");
                Assert.Equal("7d3c5a1e-2b4f-4e8a-9c6d-0f1e2d3c4b5a", Briretro.BLL.Utilities.Utilities.GetTenantID(name));
            }
            finally
            {
                // The copied folder is deleted even when an assertion fails, so a later run never
                // finds it.
                Directory.Delete(www + name, true);
            }
        }

        [Fact]
        public void Provided_sharepoint_token_is_used_without_checking_the_user_token_unless_disabled()
        {
            // The user's own token expired an hour ago. The MeldeviaSPToken header carries a valid
            // token for a second user.
            using (RequestOf("adele@meldevia.onmicrosoft.com --expires-in -3600", "MeldeviaSPToken: " + SignedInRequest.Token("megan@meldevia.onmicrosoft.com")))
            {
                var autoSelect = Ioc.Resolve<ISharepointContextFactory>();
                // This factory is built by hand with the same container factories and logger as
                // the resolved one. Only the setting DisableUseOfProvidedMeldeviaSPToken=true
                // differs.
                var disabled = new SharepointContextFactoryAutoSelect(new TestSettings().With("DisableUseOfProvidedMeldeviaSPToken", "true"),
                    Ioc.Resolve<SharepointContextFactoryAAD>(), Ioc.Resolve<SharepointContextFactorySPAppV3>(), Ioc.Resolve<SharepointContextFactorySPAppV4>(), Ioc.Resolve<SharepointContextFactorySaaS>(), Ioc.Resolve<ILogger>());

                // The resolved factory uses the provided token, so SharePoint sees the second user
                // and the expired user token is never checked. With the setting on, that expired
                // token is checked and refused.
                Assert.Equal("i:0#.f|membership|megan@meldevia.onmicrosoft.com", CurrentUserOf(autoSelect.GetClientContext()));
                Assert.Throws<TokenExpiredException>(() => disabled.GetClientContext());
            }
        }

        [Fact]
        public void App_only_and_admin_contexts_act_as_the_app()
        {
            var factory = Ioc.Resolve<ISharepointContextFactory>();

            // The app-only and admin contexts sign in as an app principal, whose login names start
            // with the app claims prefix and not the membership prefix.
            Assert.StartsWith("i:0i.t|ms.sp.ext|", CurrentUserOf(factory.GetAppOnlyClientContext(Site)));
            var admin = factory.GetAppOnlyAdminClientContext();
            Assert.Equal("https://meldevia-admin.sharepoint.localhost/", admin.Url);
            Assert.StartsWith("i:0i.t|ms.sp.ext|", CurrentUserOf(admin));
        }

        [Fact]
        public void User_app_token_is_kept_per_session_until_it_expires()
        {
            using (RequestOf("adele@meldevia.onmicrosoft.com"))
            {
                Assert.True(Ioc.Resolve<ISharepointContextFactory>().ValidateToken());
                var tokens = Ioc.Resolve<ITokenManager>();

                // Tokens are stored per session id. Session-1 gets a valid token, session-2 an
                // expired one, and session-3 gets none, so only session-1 validates.
                tokens.setNewToken(SignedInRequest.Token("adele@meldevia.onmicrosoft.com"), "session-1");
                tokens.setNewToken(SignedInRequest.Token("adele@meldevia.onmicrosoft.com --expires-in -3600"), "session-2");

                Assert.True(tokens.isTokenVaid("adele@meldevia.onmicrosoft.com", "session-1"));
                Assert.False(tokens.isTokenVaid("adele@meldevia.onmicrosoft.com", "session-2"));
                Assert.False(tokens.isTokenVaid("adele@meldevia.onmicrosoft.com", "session-3"));
                // The calls without a session id take a separate path. A context token and then a
                // user token are set, after which both checks succeed for the login alone.
                tokens.setNewContextToken(SignedInRequest.Token("adele@meldevia.onmicrosoft.com"));
                tokens.setNewToken(SignedInRequest.Token("adele@meldevia.onmicrosoft.com"));
                Assert.True(tokens.validateToken("adele@meldevia.onmicrosoft.com").IsTokenValid);
                Assert.True(tokens.isTokenVaid("adele@meldevia.onmicrosoft.com"));
            }
        }

        [Fact]
        public void App_v4_user_context_is_found_for_its_own_session_only()
        {
            var v4 = Ioc.Resolve<SharepointContextFactorySPAppV4>();
            // The principal carries a random tenant id claim. It is set again inside each request
            // because disposing the request resets Thread.CurrentPrincipal.
            var tenant = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("http://schemas.microsoft.com/identity/claims/tenantid", Guid.NewGuid().ToString()) }, "test"));
            Func<string, Func<object>, object> inRequest = (query, read) =>
            {
                // The query argument is appended after sessionId=, so "s1&userLoginName=x" also
                // supplies a login name.
                using (new SignedInRequest(Site + "?SPHostUrl=" + Site + "&sessionId=" + query))
                {
                    Thread.CurrentPrincipal = tenant;
                    return read();
                }
            };

            // With an empty cache, the token, Token and TokenValidTo are all null.
            Assert.Null(inRequest("s1", () => v4.GetCurrentUserToken()));
            Assert.Null(inRequest("s1&userLoginName=adele", () => v4.Token));
            Assert.Null(inRequest("s1&userLoginName=adele", () => v4.TokenValidTo));
            // The cache key is built from the site, the lower-case login and the session. The
            // context token stays valid for an hour, and the cache keeps the entry for five
            // minutes.
            inRequest("s1", () => { Ioc.Resolve<ICacheManager>().AddOrUpdate("SPContextKey." + Site + ".adele.s1", new SharePointAcsSerializableContext { _contextToken = "adele's", _contextTokenValidTo = DateTime.UtcNow.AddHours(1) }, TimeSpan.FromMinutes(5)); return null; });
            // The login is given with a capital letter here yet still finds the lower-case key.
            // The same login under session s2 misses.
            Assert.Equal("adele's", inRequest("s1&userLoginName=Adele", () => v4.GetCurrentUserToken()));
            Assert.Null(inRequest("s2&userLoginName=Adele", () => v4.GetCurrentUserToken()));
        }
    }
}
