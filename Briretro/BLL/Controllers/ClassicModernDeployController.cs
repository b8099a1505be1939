/*
 * Exposes two POST endpoints that take no input, forward straight to the injected
 * IModernDeployManager, and wrap whatever it returns in a 200 response.
 */
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Controllers
{
    [RoutePrefix("api/meldevia/365/ClassicModernDeploy")]
    public class ClassicModernDeployController : ApiController
    {
        private readonly IModernDeployManager _modernDeployManager;

        public ClassicModernDeployController(IModernDeployManager modernDeployManager)
        {
            _modernDeployManager = modernDeployManager;
        }

        [HttpPost]
        [Route("DeployModernPackages")]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin)]
        public IHttpActionResult DeployModernPackages()
        {
            // The flags are fixed here, so callers cannot choose them: every call overwrites and
            // never deletes first.
            return Ok(_modernDeployManager.DeployModernPackages(overwrite: true, deleteFirst: false));
        }

        /// <summary>
        /// Only this action also carries DisableLicenseCheck; its role attribute is the same as the
        /// deploy action's.
        /// </summary>
        [HttpPost]
        [Route("AssociateModernToMeldevia")]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin)]
        [DisableLicenseCheck]
        public IHttpActionResult AssociateModernToMeldevia()
        {
            return Ok(_modernDeployManager.SaveTenantProperties());
        }
    }
}
