using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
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
            return new SignedInRequest(Site + "?SPHostUrl=" + Site, headers.Concat(new[] { "Authorization: Bearer " + SignedInRequest.Token(tokenArguments) }).ToArray());
        }

        private static string CurrentUserOf(ClientContext context)
        {
            context.Load(context.Web.CurrentUser);
            context.ExecuteQueryRetry();
            return context.Web.CurrentUser.LoginName;
        }

        [Fact]
        public async Task Context_route_gives_settings_roles_and_language_of_the_signed_in_user()
        {
            var token = SiteFixture.TokenWithRole("contextreader@meldevia.onmicrosoft.com", MeldeviaRole.Modules_Global_Any);

            var context = (await _site.Send(HttpMethod.Get, "api/meldevia/365/context?SPHostUrl=" + Site, token)).Body;

            Assert.Equal(Site, (string)context["TenantUrl"]);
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
                Assert.Equal("i:0#.f|membership|adele@meldevia.onmicrosoft.com", CurrentUserOf(context));
            }
        }

        [Fact]
        public void Provided_sharepoint_token_is_used_without_checking_the_user_token_unless_disabled()
        {
            using (RequestOf("adele@meldevia.onmicrosoft.com --expires-in -3600", "MeldeviaSPToken: " + SignedInRequest.Token("megan@meldevia.onmicrosoft.com")))
            {
                var autoSelect = Ioc.Resolve<ISharepointContextFactory>();
                var disabled = new SharepointContextFactoryAutoSelect(new TestSettings().With("DisableUseOfProvidedMeldeviaSPToken", "true"),
                    Ioc.Resolve<SharepointContextFactoryAAD>(), Ioc.Resolve<SharepointContextFactorySPAppV3>(), Ioc.Resolve<SharepointContextFactorySPAppV4>(), Ioc.Resolve<SharepointContextFactorySaaS>(), Ioc.Resolve<ILogger>());

                Assert.Equal("i:0#.f|membership|megan@meldevia.onmicrosoft.com", CurrentUserOf(autoSelect.GetClientContext()));
                Assert.Throws<TokenExpiredException>(() => disabled.GetClientContext());
            }
        }

        [Fact]
        public void App_only_and_admin_contexts_act_as_the_app()
        {
            var factory = Ioc.Resolve<ISharepointContextFactory>();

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

                tokens.setNewToken(SignedInRequest.Token("adele@meldevia.onmicrosoft.com"), "session-1");
                tokens.setNewToken(SignedInRequest.Token("adele@meldevia.onmicrosoft.com --expires-in -3600"), "session-2");

                Assert.True(tokens.isTokenVaid("adele@meldevia.onmicrosoft.com", "session-1"));
                Assert.False(tokens.isTokenVaid("adele@meldevia.onmicrosoft.com", "session-2"));
                Assert.False(tokens.isTokenVaid("adele@meldevia.onmicrosoft.com", "session-3"));
                tokens.setNewContextToken(SignedInRequest.Token("adele@meldevia.onmicrosoft.com"));
                Assert.True(tokens.validateToken("adele@meldevia.onmicrosoft.com").IsTokenValid);
            }
        }
    }
}
