/*
 * Returns the custom JavaScript bundle from file storage. The file is chosen by matching the
 * Referer URL against the configFilter regexes on /Config/CustomJs elements, case-insensitively.
 * The longest matching pattern is URL-encoded and appended to the base file name. With no match,
 * or no Referer header, the base file is used, and a file that storage does not return yields an
 * empty script.
 */
using System;
using System.Xml.Linq;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.IoC;
using System.Web.UI;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.Web;

namespace GUI.Web.Base.Bundles
{
    public partial class CustomScripts : Page
    {
        private readonly IFileStorageManager _fileStorageManager;
        private readonly IConfigurationManager _configurationManager;
        private const string defaultFileName = "customscripts";
        private const string dundleDirectory = "CustomJavascript";

        public CustomScripts()
            : this(Ioc.Resolve<IFileStorageManager>(), Ioc.Resolve<IConfigurationManager>())
        { }

        public CustomScripts(IFileStorageManager fileStorageManager, IConfigurationManager configurationManager)
        {
            _fileStorageManager = fileStorageManager;
            _configurationManager = configurationManager;
        }


        protected void Page_Load(object sender, EventArgs e)
        {
            Response.ContentType = "text/javascript";
            var doc = _configurationManager.GetMeldeviaConfiguration(true);
            string fileName = string.Empty;
            var customJsList = doc?.XPathSelectElements("/Config/CustomJs");
            int bestConfigFilterLength = 0;
            // Strictly longer patterns replace earlier matches. For example, a matching filter
            // 'hr' gives CustomJavascript/customscriptshr.js, while no match gives
            // CustomJavascript/customscripts.js. URL-encoding turns characters such as '/' or '?'
            // in a pattern into escaped text, so they do not split the storage path.
            foreach (var configFilter in customJsList.Attributes("configFilter"))
            {
                if (configFilter.Value.Length > bestConfigFilterLength && Request.UrlReferrer != null && Regex.IsMatch(Request.UrlReferrer.ToString(), configFilter.Value, RegexOptions.IgnoreCase))
                {
                    fileName = HttpUtility.UrlEncode(configFilter.Value);
                    bestConfigFilterLength = configFilter.Value.Length;
                }


            }

            var customScripts = _fileStorageManager.GetFile(dundleDirectory + "/" + defaultFileName + fileName + ".js");

            if (customScripts != null)
            {
                Response.Write(Encoding.UTF8.GetString(customScripts.Content));
            }
        }
    }
}
