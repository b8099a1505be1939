/*
 * Produces the stylesheet for the page that referred the request. It loads the configuration XML
 * and picks the /Config/CssGenerator element whose configFilter regex matches the Referer URL with
 * the longest pattern. If none matches, it falls back to the first CssGenerator element. It then
 * looks up that element's SelectedTheme under /Config/MeldeviaThemes and passes the Styles element
 * and the theme to CssGeneratorManager.GenerateCss.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Briretro.BLL.Managers;
using System.Text.RegularExpressions;
using Briretro.BLL.IoC;
using System.Web.UI;
using System.Xml.XPath;

namespace GUI.Web.Base.Bundles
{
    public partial class CssGenerator : Page
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly CssGeneratorManager _cssGeneratorManager;

        public CssGenerator()
            : this(Ioc.Resolve<IConfigurationManager>(), Ioc.Resolve<CssGeneratorManager>())
        { }

        public CssGenerator(IConfigurationManager configurationManager, CssGeneratorManager cssGeneratorManager)
        {
            _configurationManager = configurationManager;
            _cssGeneratorManager = cssGeneratorManager;
        }


        protected void Page_Load(object sender, EventArgs e)
        {
            Response.ContentType = "text/css";
            var doc = _configurationManager.GetMeldeviaConfiguration(true);
            XElement cssGenerator = null;
            var cssGeneratorList = doc?.XPathSelectElements("/Config/CssGenerator");
            int bestConfigFilterLength = 0;
            // The longest matching pattern wins. If filters 'intranet' and 'intranet/hr' both
            // match the referrer, the 8-character one is taken first and then replaced by the
            // 11-character one. On equal lengths the earlier element stays, because the comparison
            // is strict. Without a Referer header no filter can match.
            foreach (var configFilter in cssGeneratorList.Attributes("configFilter"))
            {
                if (configFilter.Value.Length > bestConfigFilterLength && Request.UrlReferrer != null && Regex.IsMatch(Request.UrlReferrer.ToString(), configFilter.Value, RegexOptions.IgnoreCase))
                {
                    cssGenerator = configFilter.Parent;
                    bestConfigFilterLength = configFilter.Value.Length;
                }


            }

            if (cssGenerator == null)
            {
                cssGenerator = cssGeneratorList.FirstOrDefault();
            }

            string meldeviaThemeName = cssGenerator?.XPathSelectElement("SelectedTheme")?.Value;

            XElement selectedTheme = null;

            // An empty theme name or the name 'main' leaves selectedTheme null, so GenerateCss
            // receives no theme element.
            if (!string.IsNullOrEmpty(meldeviaThemeName) && meldeviaThemeName != "main")
            {
                var meldeviaThemesWrapper = doc?.XPathSelectElement("/Config/MeldeviaThemes");
                if (meldeviaThemesWrapper != null)
                    selectedTheme = meldeviaThemesWrapper.XPathSelectElement($"Theme[@unigueId='{meldeviaThemeName}']");

            }

            var stylesWrapper = cssGenerator?.XPathSelectElement("Styles");

            // When the chosen generator has no Styles child, nothing is written and the CSS
            // response is empty.
            if (stylesWrapper != null)
                Response.Write(_cssGeneratorManager.GenerateCss(stylesWrapper, selectedTheme));
        }
    }
}
