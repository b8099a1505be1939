/*
 * Exposes three POST endpoints that add, remove or rename a CSS generator configuration filter.
 * Each action first loads the current configuration with GetMeldeviaConfiguration(false, true). It
 * then passes that configuration, with the filter strings from the request body, to
 * CssGeneratorManager, which makes the change, and returns 200 OK. All three actions require a
 * caller in MeldeviaRole.Modules_Global_Any and carry AllowUnsafeHtmlFilter.
 */
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.WebApiMediaTypeFormatters;

namespace Briretro.BLL.Controllers
{
    [RoutePrefix("api/meldevia/365/cssgenerator")]
    public class CssGeneratorController : ApiController
    {
        private readonly CssGeneratorManager _cssGeneratorManager;
        private const string scriptloaderVariable = "CssGeneratorConfigurations";
        private readonly IConfigurationManager _configurationManager;

        public CssGeneratorController(CssGeneratorManager cssGeneratorManager, IConfigurationManager configurationManager)
        {
            _cssGeneratorManager = cssGeneratorManager;
            _configurationManager = configurationManager;
        }
        
        [HttpPost, MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any), Route("addconfiguration"), AllowUnsafeHtmlFilter]
        public IHttpActionResult AddConfiguration([FromBody] ConfigurationDto config)
        {
            _cssGeneratorManager.AddOrUpdateConfiguration(_configurationManager.GetMeldeviaConfiguration(false, true), config.ConfigFilter);

            return Ok();
        }

        [HttpPost, MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any), Route("removeconfiguration"), AllowUnsafeHtmlFilter]
        public IHttpActionResult RemoveConfiguration([FromBody] ConfigurationDto config)
        {
            _cssGeneratorManager.RemoveConfiguration(_configurationManager.GetMeldeviaConfiguration(false, true), config.ConfigFilter);

            return Ok();
        }

        /// <summary>
        /// Passes the existing filter and its replacement to ChangeConfigurationFilter together in
        /// one call.
        /// </summary>
        [HttpPost, MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any), Route("changeconfigfilter"), AllowUnsafeHtmlFilter]
        public IHttpActionResult ChangeConfigFilter([FromBody] ConfigFilterChangeRequest request)
        {
            _cssGeneratorManager.ChangeConfigurationFilter(_configurationManager.GetMeldeviaConfiguration(false, true), request.OldConfigFilter, request.NewConfigFilter);

            return Ok();
        }

        /// <summary>
        /// Request body for addconfiguration and removeconfiguration; only the ConfigFilter string
        /// is read.
        /// </summary>
        public class ConfigurationDto
        {
            public string ConfigFilter { get; set; }
        }

        /// <summary>
        /// Body for changeconfigfilter, carrying the filter to replace and the value to replace it
        /// with.
        /// </summary>
        public class ConfigFilterChangeRequest
        {
            public string OldConfigFilter { get; set; }
            public string NewConfigFilter { get; set; }
        }
    }
}
