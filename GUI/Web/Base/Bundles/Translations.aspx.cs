/*
 * Writes the translations JSON from IWebResourceManager.GetTranslations() as an
 * application/javascript response. The manager is resolved from the IoC container unless it is
 * passed to the second constructor.
 */
using System;
using Briretro.BLL.Managers;
using System.Web.UI;
using Briretro.BLL.IoC;

namespace GUI.Web.Base.Bundles
{
    public partial class Translations : Page
    {
        private readonly IWebResourceManager _webResourceManager;

        public Translations()
            : this(Ioc.Resolve<IWebResourceManager>())
        { }

        public Translations(IWebResourceManager webResourceManager)
        {
            _webResourceManager = webResourceManager;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            Response.ContentType = "application/javascript";
            var translationJson = _webResourceManager.GetTranslations();
            Response.Write(translationJson);
        }
    }
}
