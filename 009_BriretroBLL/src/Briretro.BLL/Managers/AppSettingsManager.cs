using System.Configuration;

namespace Briretro.BLL.Managers
{
    public class AppSettingsManager : IAppSettingsManager
    {
        public string AppUrl => GetAppSetting("AppUrl");

        public string BlobUrl => GetAppSetting("BlobUrl");

        public string ClientId => GetAppSetting("ClientId");

        public string GetAppSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
