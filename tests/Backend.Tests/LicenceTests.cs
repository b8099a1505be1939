using System.Net;
using System.Threading.Tasks;
using Briretro.BLL.Controllers;
using Briretro.BLL.IoC;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    [Collection("Site")]
    public class LicenceTests
    {
        private readonly SiteFixture _site;

        public LicenceTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public async Task Licensed_route_is_refused_over_http()
        {
            var response = await _site.Client.GetAsync("api/meldevia/365/omnia/checkEligible");

            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("licence is not valid: Invalid", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["Message"]);
        }

        [Fact]
        public void Omnia_routes_report_the_portal_refusal()
        {
            var controller = Ioc.Resolve<OmniaController>();

            Assert.Contains("consent link", Assert.ThrowsAny<System.Exception>(() => controller.GetConsentLink()).Message);
            Assert.Contains("Omnia installation failed", Assert.ThrowsAny<System.Exception>(() => controller.Install(Briretro.BLL.Objects.Omnia.HostingRegions.WestEurope)).Message);
            Assert.Contains("progress", Assert.ThrowsAny<System.Exception>(() => controller.GetInstallationProgress()).Message);
        }

        [Fact]
        public async Task Omnia_tenant_is_read_from_the_database_before_the_portal()
        {
            using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
            {
                unitOfWork.GetRepository<OmniaSetting>().Add(new OmniaSetting { OmniaUrl = "https://omnia.localhost/", OmniaAdminUrl = "https://omnia.localhost/admin", ExtendedProperties = "{\"OmniaSetupWizardUrl\":\"https://omnia.localhost/setup\"}" });
                unitOfWork.SaveChanges();
            }

            var result = await Ioc.Resolve<OmniaController>().GetTenantInfo();

            var tenant = JObject.FromObject(((System.Web.Http.Results.OkNegotiatedContentResult<Briretro.BLL.Objects.Omnia.SimpleOmniaTenantDto>)result).Content);
            Assert.Equal("https://omnia.localhost/admin", (string)tenant["AdminUrl"]);
            Assert.Equal("https://omnia.localhost/setup", (string)tenant["SetupWizardUrl"]);
        }
    }
}
