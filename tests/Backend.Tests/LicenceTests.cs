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
            var response = await _site.Client.GetAsync("api/meldevia/365/omnia/checkEligible");

            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            Assert.Contains("licence is not valid: Invalid", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["Message"]);
        }

        private static string AdminToken()
        {
            using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
            {
                var adele = Ioc.Resolve<PrincipalManager>().EnsurePrincipal(new PrincipalDto { LoginName = "i:0#.f|membership|adele@meldevia.onmicrosoft.com", Type = PrincipalType.User });
                if (!unitOfWork.GetRepository<PrincipalRole>().Query().Any(x => x.PrincipalID == adele.PrincipalID && x.Role == "Admin_Global_Admin"))
                {
                    unitOfWork.GetRepository<PrincipalRole>().Add(new PrincipalRole { PrincipalID = adele.PrincipalID, Role = nameof(MeldeviaRole.Admin_Global_Admin) });
                    unitOfWork.SaveChanges();
                }
            }
            return SignedInRequest.Token("adele@meldevia.onmicrosoft.com");
        }

        [Fact]
        public async Task Omnia_routes_report_the_portal_refusal()
        {
            var token = AdminToken();

            Assert.Contains("consent link", (string)(await _site.Send(HttpMethod.Get, "api/meldevia/365/omnia/consent", token)).Body["ExceptionMessage"]);
            Assert.Contains("Omnia installation failed", (string)(await _site.Send(HttpMethod.Post, "api/meldevia/365/omnia/install?region=WestEurope", token)).Body["ExceptionMessage"]);
            Assert.Contains("progress", (string)(await _site.Send(HttpMethod.Get, "api/meldevia/365/omnia/install/progress", token)).Body["ExceptionMessage"]);
        }

        [Fact]
        public async Task Omnia_tenant_is_read_from_the_database_before_the_portal()
        {
            using (var unitOfWork = Ioc.Resolve<IUnitOfWork>())
            {
                unitOfWork.GetRepository<OmniaSetting>().Add(new OmniaSetting { OmniaUrl = "https://omnia.localhost/", OmniaAdminUrl = "https://omnia.localhost/admin", ExtendedProperties = "{\"OmniaSetupWizardUrl\":\"https://omnia.localhost/setup\"}" });
                unitOfWork.SaveChanges();
            }

            var tenant = (await _site.Send(HttpMethod.Get, "api/meldevia/365/omnia/tenant", AdminToken())).Body;

            Assert.Equal("https://omnia.localhost/admin", (string)tenant["AdminUrl"]);
            Assert.Equal("https://omnia.localhost/setup", (string)tenant["SetupWizardUrl"]);
        }
    }
}
