/*
 * Checks licence gating and the portal routes through the shared site's HTTP client. A call to a
 * licensed route without a token is refused with the licence state in the message. Portal routes
 * called with a global-admin token report the portal's failure text in ExceptionMessage. The
 * tenant route answers from a settings row saved to the database.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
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
            // No bearer token is sent, so the request hits the licence check with no signed-in
            // user; the 403 body's Message carries the licence state "Invalid".
            var response = await _site.Client.GetAsync("api/meldevia/365/omnia/checkEligible");

            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("licence is not valid: Invalid", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["Message"]);
        }

        [Fact]
        public async Task Omnia_routes_report_the_portal_refusal()
        {
            var token = SiteFixture.TokenWithRole("adele@meldevia.onmicrosoft.com", MeldeviaRole.Admin_Global_Admin);

            // Each of the three routes fails in the portal step, and the test only checks that the
            // error text names the step that failed (consent link, installation, progress).
            Assert.Contains("consent link", (string)(await _site.Send(HttpMethod.Get, "api/meldevia/365/omnia/consent", token)).Body["ExceptionMessage"]);
            Assert.Contains("Omnia installation failed", (string)(await _site.Send(HttpMethod.Post, "api/meldevia/365/omnia/install?region=WestEurope", token)).Body["ExceptionMessage"]);
            Assert.Contains("progress", (string)(await _site.Send(HttpMethod.Get, "api/meldevia/365/omnia/install/progress", token)).Body["ExceptionMessage"]);
        }

        [Fact]
        public async Task Omnia_tenant_is_read_from_the_database_before_the_portal()
        {
            // The setting is committed in its own unit of work before the request, so the route
            // finds it in the database; the OmniaSetupWizardUrl key inside the ExtendedProperties
            // JSON is returned as SetupWizardUrl.
            using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
            {
                unitOfWork.GetRepository<OmniaSetting>().Add(new OmniaSetting { OmniaUrl = "https://omnia.localhost/", OmniaAdminUrl = "https://omnia.localhost/admin", ExtendedProperties = "{\"OmniaSetupWizardUrl\":\"https://omnia.localhost/setup\"}" });
                unitOfWork.SaveChanges();
            }

            var tenant = (await _site.Send(HttpMethod.Get, "api/meldevia/365/omnia/tenant", SiteFixture.TokenWithRole("adele@meldevia.onmicrosoft.com", MeldeviaRole.Admin_Global_Admin))).Body;

            Assert.Equal("https://omnia.localhost/admin", (string)tenant["AdminUrl"]);
            Assert.Equal("https://omnia.localhost/setup", (string)tenant["SetupWizardUrl"]);
        }
    }
}
