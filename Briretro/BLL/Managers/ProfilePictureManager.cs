using System.Web;

namespace Briretro.BLL.Managers
{
    public class ProfilePictureManager
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public ProfilePictureManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        /// <summary>
        /// The URL of the profile picture route of this application for a user.
        /// </summary>
        public string GetProxyUrl(string accountName, string spHostUrl)
        {
            // TrimEnd keeps a trailing slash in AppUrl from doubling, and a null AppUrl gives a
            // URL starting with "/api". Both query values are URL-encoded.
            return $"{_appSettingsManager.AppUrl?.TrimEnd('/')}/api/meldevia/365/profileimage?accountName={HttpUtility.UrlEncode(accountName)}&spHostUrl={HttpUtility.UrlEncode(spHostUrl)}";
        }
    }
}
