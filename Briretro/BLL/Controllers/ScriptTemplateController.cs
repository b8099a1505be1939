/*
 * Web API endpoints for custom script templates, each behind the same role attribute and
 * delegating to IScriptTemplateManager. The two actions that change templates, update and delete,
 * call BundleCustomScripts afterwards so the bundle is rebuilt from the changed set. bundleAll
 * rebuilds it without changing anything.
 */
using System.Collections.Generic;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.WebApiMediaTypeFormatters;

namespace Briretro.BLL.Controllers
{
    [RoutePrefix("api/meldevia/365/scripttemplates")]
    public class ScriptTemplateController : ApiController
    {
        private readonly IScriptTemplateManager _scriptTemplateManager;

        public ScriptTemplateController(IScriptTemplateManager scriptTemplateManager)
        {
            _scriptTemplateManager = scriptTemplateManager;
        }

        [HttpGet]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any)]
        [Route]
        public IHttpActionResult GetCustomUITemplates()
        {
            IEnumerable<UITemplate> templates = _scriptTemplateManager.GetCustomTemplatesFromFolder();
            return Ok(templates);
        }

        [HttpPut]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any)]
        [Route]
        [AllowUnsafeHtmlFilter]
        public IHttpActionResult UpdateTemplate(UITemplate uiTemplate)
        {
            // The update runs first, because bundling before it would package the old template.
            // The caller receives the template the manager returns.
            var template = _scriptTemplateManager.UpdateTemplate(uiTemplate);
            _scriptTemplateManager.BundleCustomScripts();

            return Ok(template);
        }

        /// <summary>
        /// The path segment is optional; when it is omitted, scriptTemplatePath is null and is
        /// passed to the manager as null.
        /// </summary>
        [HttpDelete]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any)]
        [Route("{scriptTemplatePath?}")]
        public IHttpActionResult DeleteTemplate(string scriptTemplatePath = null)
        {
            _scriptTemplateManager.DeleteTemplate(scriptTemplatePath);
            _scriptTemplateManager.BundleCustomScripts();

            return Ok();
        }

        [HttpPost]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any)]
        [Route("bundleAll")]
        public IHttpActionResult BundleStyleTemplates()
        {
            // Rebuilds the bundle from the templates as they currently stand.
            _scriptTemplateManager.BundleCustomScripts();
            return Ok();
        }

        /// <summary>
        /// Like update, add and remove carry AllowUnsafeHtmlFilter. They pass only the ConfigFilter
        /// string on and, unlike update and delete, do not rebundle.
        /// </summary>
        [HttpPost]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any)]
        [Route("addconfiguration")]
        [AllowUnsafeHtmlFilter]
        public IHttpActionResult AddConfiguration([FromBody] ConfigurationDto config)
        {
            _scriptTemplateManager.AddOrUpdateConfiguration(config.ConfigFilter);
            return Ok();
        }

        [HttpPost]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Modules_Global_Any)]
        [Route("removeconfiguration")]
        [AllowUnsafeHtmlFilter]
        public IHttpActionResult RemoveConfiguration([FromBody] ConfigurationDto config)
        {
            _scriptTemplateManager.RemoveConfiguration(config.ConfigFilter);
            return Ok();
        }

        /// <summary>
        /// The body shape for add and remove: a JSON object with a single ConfigFilter string.
        /// </summary>
        public class ConfigurationDto
        {
            public string ConfigFilter { get; set; }
        }
    }
}
