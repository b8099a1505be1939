/*
 * Web API endpoints for custom style templates, each behind the same role attribute and delegating
 * to IStyleTemplateManager. Update and delete are followed by BundleCustomStyles so the style
 * bundle reflects the change. bundleAll only rebuilds it, while configuration add and remove only
 * forward a filter string.
 */
using System.Collections.Generic;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.WebApiMediaTypeFormatters;

namespace Briretro.BLL.Controllers
{
    [RoutePrefix("api/meldevia/365/styletemplates")]
    public class StyleTemplateController : ApiController
    {
        private readonly IStyleTemplateManager _styleTemplateManager;

        public StyleTemplateController(IStyleTemplateManager styleTemplateManager)
        {
            _styleTemplateManager = styleTemplateManager;
        }

        [HttpGet]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any)]
        [Route]
        public IHttpActionResult GetCustomUITemplates()
        {
            IEnumerable<UITemplate> templates = _styleTemplateManager.GetCustomTemplatesFromFolder();
            return Ok(templates);
        }

        [HttpPut]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any)]
        [Route]
        [AllowUnsafeHtmlFilter]
        public IHttpActionResult UpdateTemplate(UITemplate uiTemplate)
        {
            // Saving comes before bundling so the rebuilt bundle includes this template; the saved
            // template from the manager is returned.
            var template = _styleTemplateManager.UpdateTemplate(uiTemplate);
            _styleTemplateManager.BundleCustomStyles();

            return Ok(template);
        }

        /// <summary>
        /// Omitting the optional segment passes null to DeleteTemplate.
        /// </summary>
        [HttpDelete]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any)]
        [Route("{styleTemplatePath?}")]
        public IHttpActionResult DeleteTemplate(string styleTemplatePath = null)
        {
            // The delete runs before bundling so the removed template drops out of the rebuilt
            // bundle.
            _styleTemplateManager.DeleteTemplate(styleTemplatePath);
            _styleTemplateManager.BundleCustomStyles();

            return Ok();
        }

        [HttpPost]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any)]
        [Route("bundleAll")]
        public IHttpActionResult BundleStyleTemplates()
        {
            // Bundles the current templates without changing any of them.
            _styleTemplateManager.BundleCustomStyles();
            return Ok();
        }

        /// <summary>
        /// Unlike their script-template counterparts, add and remove here carry no
        /// AllowUnsafeHtmlFilter; only update does. Neither of them rebundles.
        /// </summary>
        [HttpPost]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any)]
        [Route("addconfiguration")]
        public IHttpActionResult AddConfiguration([FromBody] ConfigurationDto config)
        {
            _styleTemplateManager.AddOrUpdateConfiguration(config.ConfigFilter);
            return Ok();
        }

        [HttpPost]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any)]
        [Route("removeconfiguration")]
        public IHttpActionResult RemoveConfiguration([FromBody] ConfigurationDto config)
        {
            _styleTemplateManager.RemoveConfiguration(config.ConfigFilter);
            return Ok();
        }

        /// <summary>
        /// The request body for add and remove: a JSON object whose ConfigFilter string is
        /// forwarded.
        /// </summary>
        public class ConfigurationDto
        {
            public string ConfigFilter { get; set; }
        }
    }
}
