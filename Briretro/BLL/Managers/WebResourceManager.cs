using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using Briretro.BLL.Managers.Contracts;
using Newtonsoft.Json;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// The scripts the client loads: the Meldevia configuration, the translations and the partner modules' files.
    /// </summary>
    public class WebResourceManager : IWebResourceManager
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly IAppSettingsManager _appSettingsManager;

        public WebResourceManager(IConfigurationManager configurationManager, IAppSettingsManager appSettingsManager)
        {
            _configurationManager = configurationManager;
            _appSettingsManager = appSettingsManager;
        }

        /// <summary>
        /// The Meldevia configuration as a script setting meldeviaConfiguration; elements marked serverOnly only when asked for.
        /// </summary>
        public string GetConfiguration(bool includeServerOnly)
        {
            var configuration = _configurationManager.GetMeldeviaConfiguration(true, includeServerOnly);
            // The root element's name is left out, so meldeviaConfiguration is an object of its
            // content.
            return "var meldeviaConfiguration = " + JsonConvert.SerializeXNode(configuration.Root, Formatting.None, true) + ";";
        }

        /// <summary>
        /// The translations of every language (~/Base/Translations.json) as a script setting meldeviaTranslations.
        /// </summary>
        public string GetTranslations()
        {
            // The file's text is inserted as is, so it must be a valid script expression, as a
            // JSON object is.
            return "var meldeviaTranslations = " + File.ReadAllText(HostingEnvironment.MapPath(TranslationManager.TranslationsFile)) + ";";
        }

        /// <summary>
        /// The addresses of the script and style files of the partner modules (~/PartnerModules).
        /// </summary>
        public IEnumerable<string> GetPartnerSources()
        {
            var folder = HostingEnvironment.MapPath("~/PartnerModules");
            if (!Directory.Exists(folder))
            {
                return Enumerable.Empty<string>();
            }
            // Only names ending in .js or .css, case included, are listed, ordered by full path. A
            // file vendor\a.js gives AppUrl + "/PartnerModules/vendor/a.js", with AppUrl's
            // trailing slash dropped.
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Where(x => x.EndsWith(".js") || x.EndsWith(".css"))
                .OrderBy(x => x)
                .Select(x => _appSettingsManager.AppUrl.TrimEnd('/') + "/PartnerModules/" + x.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/'))
                .ToList();
        }
    }
}
