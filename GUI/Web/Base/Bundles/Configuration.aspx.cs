/*
 * Serves the configuration as an uncached JavaScript response. The JSON comes from
 * WebResourceManager.GetConfiguration(false) and is written and flushed. Content is then
 * suppressed and the request completed, so nothing from the page's own rendering is added.
 */
using System;
using System.Web;
using Briretro.BLL.Managers;
using System.Web.UI;
using Briretro.BLL.IoC;

namespace GUI.Web.Base.Bundles
{
    public partial class Configuration : Page
    {
        private readonly WebResourceManager _webResourceManager;

        /// <summary>
        /// ASP.NET builds pages through the parameterless constructor; it resolves the manager from
        /// the IoC container and hands it to the injectable constructor.
        /// </summary>
        public Configuration()
            : this(Ioc.Resolve<WebResourceManager>())
        { }

        public Configuration(WebResourceManager webResourceManager)
        {
            _webResourceManager = webResourceManager;
        }

        protected override void OnLoad(EventArgs e)
        {
            Response.Cache.SetCacheability(HttpCacheability.NoCache);
            Response.ContentType = "text/javascript";

            var configurationJson = _webResourceManager.GetConfiguration(false);

            Response.Write(configurationJson);

            Response.Flush();
            Response.SuppressContent = true;

            HttpContext.Current.ApplicationInstance.CompleteRequest();
        }
        protected void Page_Init(object sender, EventArgs e)
        {
            Page.ClientTarget = "uplevel";
        }
    }
}
