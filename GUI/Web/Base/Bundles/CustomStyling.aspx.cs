/*
 * Returns custom CSS from file storage, chosen by the referring page. Each /Config/CustomStyling
 * element's configFilter is tried as a case-insensitive regex against the Referer URL. The longest
 * matching pattern, URL-encoded, becomes a suffix of the file name. No match, or no Referer
 * header, leaves the suffix empty.
 */
using System;
using System.Xml.Linq;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using System.Web.UI;
using System.Text;
using System.Web;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Briretro.BLL.IoC;

namespace GUI.Web.Base.Bundles
{
    public partial class CustomStyles : Page
    {
        private readonly IFileStorageManager _fileStorageManager;
        private readonly IConfigurationManager _configurationManager;
        private const string customStylesFileName = "customstyles";
        private const string customStylesBundleDirectory = "CustomStyles";

        public CustomStyles()
        : this(Ioc.Resolve<IFileStorageManager>(), Ioc.Resolve<IConfigurationManager>())
        { }

        public CustomStyles(IFileStorageManager fileStorageManager, IConfigurationManager configurationManager)
        {
            _fileStorageManager = fileStorageManager;
            _configurationManager = configurationManager;
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            Response.ContentType = "text/css";
            var doc = _configurationManager.GetMeldeviaConfiguration(true);
            string fileName = string.Empty;
            var customStylingList = doc?.XPathSelectElements("/Config/CustomStyling");
            int bestConfigFilterLength = 0;
            foreach (var configFilter in customStylingList.Attributes("configFilter"))
            {
                if (configFilter.Value.Length > bestConfigFilterLength && Request.UrlReferrer != null && Regex.IsMatch(Request.UrlReferrer.ToString(), configFilter.Value, RegexOptions.IgnoreCase))
                {
                    fileName = HttpUtility.UrlEncode(configFilter.Value);
                    bestConfigFilterLength = configFilter.Value.Length;
                }


            }

            // For example, a matching filter 'sales' reads CustomStyles/customstylessales.css, and
            // no match reads CustomStyles/customstyles.css.
            var customStyles = _fileStorageManager.GetFile(customStylesBundleDirectory + "/" + customStylesFileName + fileName + ".css");

            if (customStyles != null)
            {
                // If storage returns no file, the body stays empty while the response is still
                // typed as text/css. File bytes are decoded as UTF-8 before writing.
                Response.Write(Encoding.UTF8.GetString(customStyles.Content));
            }
        }
    }
}
