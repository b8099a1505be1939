/*
 * Serves the site's settings with some keys overridden: each read checks the keys set through With
 * first and otherwise asks a freshly created AppSettingsManager.
 */
using System.Collections.Generic;
using Briretro.BLL.Managers;

namespace Backend.Tests
{
    /// <summary>
    /// The site's settings with some values changed, for the error paths.
    /// </summary>
    public class TestSettings : IAppSettingsManager
    {
        private readonly Dictionary<string, string> _changed = new Dictionary<string, string>();

        /// <summary>
        /// A second call with the same key replaces the first value, and returning this lets calls
        /// chain.
        /// </summary>
        public TestSettings With(string key, string value)
        {
            _changed[key] = value;
            return this;
        }

        public string AppUrl => GetAppSetting("AppUrl");
        public string BlobUrl => GetAppSetting("BlobUrl");
        public string ClientId => GetAppSetting("ClientId");
        /// <summary>
        /// Always empty, whatever the settings hold.
        /// </summary>
        public IEnumerable<string> AllowedFileSizes => new string[0];

        public string GetAppSetting(string key)
        {
            return _changed.TryGetValue(key, out var value) ? value : new AppSettingsManager().GetAppSetting(key);
        }

        public IDictionary<string, string> GetAllClientSideFeatureToggleAppSettings()
        {
            var settings = new AppSettingsManager().GetAllClientSideFeatureToggleAppSettings();
            foreach (var changed in _changed)
            {
                // Every overridden key is written in, even one the real toggle settings lacked.
                settings[changed.Key] = changed.Value;
            }
            return settings;
        }
    }
}
