using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;

namespace Briretro.BLL.Managers
{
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
    }
}
