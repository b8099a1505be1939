/*
 * Serves the HTML templates bundle as JavaScript. The content comes from
 * HtmlTemplateManager.GetTemplatesFileContent(false) and is written unchanged. Info log entries
 * before and after the fetch bracket its duration in the logs.
 */
using System;
using System.Web;
using Briretro.BLL.Managers;
using System.Web.UI;
using Briretro.BLL.IoC;

namespace GUI.Web.Base.Bundles
{
    public partial class Templates : Page
    {
        private readonly HtmlTemplateManager _htmlTemplateManager;
        private readonly ILogger _logger;

        /// <summary>
        /// ASP.NET needs a parameterless constructor; this one resolves both dependencies from the
        /// IoC container, while the second constructor accepts them directly.
        /// </summary>
        public Templates() : this(
            Ioc.Resolve<HtmlTemplateManager>(),
            Ioc.Resolve<ILogger>())
        { }

        public Templates(HtmlTemplateManager htmlTemplateManager, ILogger logger)
        {
            _htmlTemplateManager = htmlTemplateManager;
            _logger = logger;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            _logger.Info($"GetTemplates start");
            var content = _htmlTemplateManager.GetTemplatesFileContent(false);
            _logger.Info($"GetTemplates end");
            Response.ContentType = "application/javascript";
            Response.Write(content);
        }

        private string FormatHtml(string html)
        {
            return html
                .Replace("\r", "")
                .Replace("\n", "")
                .Replace("\\'", "\\\\'")
                .Replace("'", "\\'")
                .Replace("\t", "")
                .Replace("  ", " ");
        }
    }
}
