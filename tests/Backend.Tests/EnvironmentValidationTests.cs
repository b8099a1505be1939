/*
 * Tests the environment validations in two ways. Validators resolved from the container run with
 * Run(false) against the real test site. ValidateAppUrl is run inside a SignedInRequest so that it
 * sees a request url. The theory and the last fact build validators directly, with TestSettings
 * overriding one key, and call Run(true).
 */
using Briretro.BLL.EnvironmentValidation;
using Briretro.BLL.IoC;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class EnvironmentValidationTests
    {
        /// <summary>
        /// The fixture is requested only so that xUnit sets up the shared site first. It is not
        /// stored.
        /// </summary>
        public EnvironmentValidationTests(SiteFixture site)
        {
        }

        [Fact]
        public void Validations_report_the_real_state()
        {
            Assert.Equal(EnvironmentValidationStatus.Success, RunInRequest("http://127.0.0.1:8080/Base/Pages/Briretro.aspx"));
            Assert.Equal(EnvironmentValidationStatus.Failed, RunInRequest("http://localhost:8080/Base/Pages/Briretro.aspx"));
            Assert.Equal(EnvironmentValidationStatus.Success, Ioc.Resolve<ValidateDBMeldeviaContainer>().Run(false).Status);
            Assert.Equal(EnvironmentValidationStatus.Success, Ioc.Resolve<ValidateDocumentationConnection>().Run(false).Status);
            Assert.Equal(EnvironmentValidationStatus.Success, Ioc.Resolve<ValidateTenantSiteUrl>().Run(false).Status);
            var license = Ioc.Resolve<ValidateLicense>().Run(false);
            Assert.Equal(EnvironmentValidationStatus.Failed, license.Status);
            // Only the start of the licence message is fixed.
            Assert.StartsWith("Status: Invalid", license.Message);
        }

        /// <summary>
        /// The signed-in request lasts only for the duration of Run, so the validator sees this url
        /// and the request ends afterwards.
        /// </summary>
        private static EnvironmentValidationStatus RunInRequest(string url)
        {
            using (new SignedInRequest(url))
            {
                return Ioc.Resolve<ValidateAppUrl>().Run(false).Status;
            }
        }

        /// <summary>
        /// An empty url and a root url without a trailing slash both fail. A url under /sites/
        /// ending in a slash is only a warning.
        /// </summary>
        [Theory]
        [InlineData("", EnvironmentValidationStatus.Failed)]
        [InlineData("https://meldevia.sharepoint.localhost", EnvironmentValidationStatus.Failed)]
        [InlineData("https://meldevia.sharepoint.localhost/sites/intranet/", EnvironmentValidationStatus.Warning)]
        public void Tenant_site_url_must_be_a_root_url_ending_with_a_slash(string url, EnvironmentValidationStatus expected)
        {
            Assert.Equal(expected, new ValidateTenantSiteUrl(new TestSettings().With("TenantSiteUrl", url)).Run(true).Status);
        }

        [Fact]
        public void Documentation_host_that_can_not_be_reached_is_a_warning()
        {
            // The host here is treated as unreachable. Unreachable gives Warning, not Failed.
            var result = new ValidateDocumentationConnection(new TestSettings().With("DocumentationHostUrl", "http://127.0.0.1:9/")).Run(true);

            Assert.Equal(EnvironmentValidationStatus.Warning, result.Status);
        }
    }
}
