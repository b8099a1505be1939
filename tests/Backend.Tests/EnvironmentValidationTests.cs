using System;
using System.Configuration;
using System.IO;
using System.Web;
using Briretro.BLL.EnvironmentValidation;
using Briretro.BLL.IoC;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class EnvironmentValidationTests
    {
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
            Assert.StartsWith("Status: Invalid", license.Message);
        }

        // Under Mono a request made by hand leaves the configuration unreadable in its application domain, so it runs in its own,
        // with AppUrl read from the site's settings before the request starts.
        private static EnvironmentValidationStatus RunInRequest(string url)
        {
            var domain = AppDomain.CreateDomain("request", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("url", url);
                domain.DoCallBack(RunValidateAppUrl);
                return (EnvironmentValidationStatus)domain.GetData("status");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void RunValidateAppUrl()
        {
            var validation = new ValidateAppUrl(new TestSettings().With("AppUrl", ConfigurationManager.AppSettings["AppUrl"]));
            HttpContext.Current = new HttpContext(new HttpRequest("", (string)AppDomain.CurrentDomain.GetData("url"), ""), new HttpResponse(TextWriter.Null));
            AppDomain.CurrentDomain.SetData("status", validation.Run(false).Status);
        }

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
            var result = new ValidateDocumentationConnection(new TestSettings().With("DocumentationHostUrl", "http://127.0.0.1:9/")).Run(true);

            Assert.Equal(EnvironmentValidationStatus.Warning, result.Status);
        }
    }
}
