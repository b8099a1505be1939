/*
 * Serves the client-side context for the current request. The Context action reads the AppUrl,
 * BlobUrl and TenantSiteUrl app settings and combines them with role information from the rights
 * manager and the current principal's language into one MeldeviaContextDTO. The two token routes
 * each respond with true.
 */
using System.Linq;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Controllers
{
    [RoutePrefix("api/meldevia/365/context")]
    public class ContextController : ApiController
    {
        private readonly IRightsManager _rightsManager;
        private readonly IPrincipalManager _principalManager;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ITokenManager _tokenManager;


        public ContextController(IRightsManager rightsManager, IPrincipalManager principalManager, IAppSettingsManager appSettingsManager, ITokenManager tokenManager)
        {
            _rightsManager = rightsManager;
            _principalManager = principalManager;
            _appSettingsManager = appSettingsManager;
            _tokenManager = tokenManager;
        }

        /// <summary>
        /// AllMeldeviaRoles holds every name declared on the MeldeviaRole enum, and
        /// RolesForCurrentUser holds the current user's roles converted with ToString, so the
        /// client can compare the two string lists directly. CurrentUserLanguage falls back to
        /// "en-us" when there is no current principal or when its LanguageTag is null.
        /// </summary>
        [HttpGet, DisablePrincipalGroupsFilter, Route("")]
        public IHttpActionResult Context()
        {
            var isMeldeviaSaaS = false;

            return Ok(new MeldeviaContextDTO
            {
                AppUrl = _appSettingsManager.GetAppSetting("AppUrl"),
                BlobUrl = _appSettingsManager.GetAppSetting("BlobUrl"),
                TenantUrl = _appSettingsManager.GetAppSetting("TenantSiteUrl"),
                isMeldeviaSaaS = isMeldeviaSaaS,

                ServerContext = new MeldeviaContextDTO.ServerContextDTO
                {
                    AllMeldeviaRoles = System.Enum.GetNames(typeof(MeldeviaRole)),
                    RolesForCurrentUser = _rightsManager.GetCurrentUserRoles().Select(r => r.ToString()).ToArray(),
                    CurrentUserLanguage = _principalManager.GetCurrentPrincipal()?.LanguageTag ?? "en-us"
                }
            });
        }

        [HttpGet, Route("isTokenValid")]
        public IHttpActionResult isTokenValid()
        {
            return Ok(true);
        }

        [HttpPost, Route("setNewToken")]
        public IHttpActionResult setNewToken(JwtTokenObj token)
        {
            return Ok(true);
        }
    }

    public class JwtTokenObj
    {
        public string token { get; set; }
    }
}
