using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Linq;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Reads come straight from the Web.config appSettings; a missing key gives null, which AppUrl,
    /// BlobUrl and ClientId pass on.
    /// </summary>
    public class AppSettingsManager : IAppSettingsManager
    {
        // Read once: the application restarts when Web.config changes.
        private static readonly NameValueCollection AppSettings = ConfigurationManager.AppSettings;

        public string AppUrl => GetAppSetting("AppUrl");

        public string BlobUrl => GetAppSetting("BlobUrl");

        public string ClientId => GetAppSetting("ClientId");

        /// <summary>
        /// The image sizes of the app setting "AllowedFileSizes", separated by ','.
        /// </summary>
        public IEnumerable<string> AllowedFileSizes => (GetAppSetting("AllowedFileSizes") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        public string GetAppSetting(string key)
        {
            return AppSettings[key];
        }

        /// <summary>
        /// The app settings whose key starts with "clientSideFeatureToggle", by key.
        /// </summary>
        public IDictionary<string, string> GetAllClientSideFeatureToggleAppSettings()
        {
            // The prefix match is case-sensitive, and each key is kept whole, prefix included,
            // e.g. "clientSideFeatureToggleX" stays as that key.
            return AppSettings.AllKeys.Where(x => x.StartsWith("clientSideFeatureToggle")).ToDictionary(x => x, x => AppSettings[x]);
        }
    }
}
