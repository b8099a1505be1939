/*
 * Provides admin-only endpoints for an installation flow: an eligibility check, starting the
 * install in a chosen hosting region, progress and current step, a consent link with a consent
 * check, and tenant information. Each action forwards straight to IOmniaInstallationManager and
 * wraps its return value in 200 OK. Every route requires MeldeviaRole.Admin_Global_Admin.
 */
using System.Threading.Tasks;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.Objects.Omnia;

namespace Briretro.BLL.Controllers
{

    [RoutePrefix("api/meldevia/365/omnia")]
    public class OmniaController : ApiController
    {

        private readonly IOmniaInstallationManager _omniaInstallationManager;

        public OmniaController(IOmniaInstallationManager omniaInstallationManager)
        {
            _omniaInstallationManager = omniaInstallationManager;
        }

        [HttpGet, Route("checkEligible"), MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin)]
        public IHttpActionResult CheckEligible()
        {
            return Ok(_omniaInstallationManager.CheckEligible());
        }

        /// <summary>
        /// FromUri binds the HostingRegions value from the query string, and the manager's return
        /// value is sent back as the response body.
        /// </summary>
        [HttpPost, Route("install"), MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin)]
        public IHttpActionResult Install([FromUri]HostingRegions region)
        {
            return Ok(_omniaInstallationManager.Install(region));
        }

        [HttpGet, Route("install/progress"), MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin)]
        public IHttpActionResult GetInstallationProgress()
        {
            return Ok(_omniaInstallationManager.GetInstallationProgress());
        }

        [HttpGet, Route("consent"), MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin)]
        public IHttpActionResult GetConsentLink()
        {
            return Ok(_omniaInstallationManager.GetConsentLink());
        }

        /// <summary>
        /// The only asynchronous action; it awaits the manager's tenant lookup and returns the
        /// SimpleOmniaTenantDto as is, including a null result.
        /// </summary>
        [HttpGet, Route("tenant"), MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin)]
        public async Task<IHttpActionResult> GetTenantInfo()
        {
            SimpleOmniaTenantDto tenant = await _omniaInstallationManager.GetOmniaTenantInfo();
            return Ok(tenant);
        }

        [HttpGet, Route("consent/hasConsent"), MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin)]
        public IHttpActionResult HasConsent()
        {
            return Ok(_omniaInstallationManager.HasConsent());
        }

        [HttpGet, Route("install/currentStep"), MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin)]
        public IHttpActionResult GetCurrentSetupStep()
        {
            return Ok(_omniaInstallationManager.GetCurrentStep());
        }
    }
}
