/*
 * Loads a named template from the application's ~/Templates folder as an ActionSet and deploys it
 * through the given client context into the given web. The factory supplies the ActionUtils that
 * the deployment uses.
 */
using System;
using System.IO;
using System.Web.Hosting;
using Microsoft.SharePoint.Client;
using TemplateManager.BLL;
using TemplateManager.BLL.Actions;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// The templates shipped with the application: ~/Templates/{name}.xml, an ActionSet whose files are under ~/Templates.
    /// </summary>
    public class TemplateRepositoryManager : ITemplateRepositoryManager
    {
        private readonly ILogger _logger;
        private readonly Func<ActionUtils> _actionUtils;

        public TemplateRepositoryManager(ILogger logger, Func<ActionUtils> actionUtils)
        {
            _logger = logger;
            _actionUtils = actionUtils;
        }

        public void ApplyTemplate(string templateName, ClientContext clientContext, Site site, Web web)
        {
            var templateRoot = HostingEnvironment.MapPath("~/Templates");
            // A name such as intranet resolves to ~/Templates/intranet.xml on disk.
            var actionSet = ActionSet.Load(Path.Combine(templateRoot, templateName + ".xml"));
            _logger.Info($"Applying template {templateName} to {clientContext.Url}");
            // The template folder is passed so that the files the action set refers to are found
            // under ~/Templates.
            actionSet.Deploy(clientContext, web, templateRoot, _actionUtils());
        }
    }
}
