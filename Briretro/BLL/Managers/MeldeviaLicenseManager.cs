/*
 * Asks a licence portal over HTTP for this client's licence and turns its JSON answer into a
 * LicenseInformation object. GetMeldeviaLicenseInformation builds the path from the client id and
 * hands it to CallLicensePortalUrl. That method puts the portal address in front of the path,
 * waits for the answer and logs every failure. A failed call comes back as null, and the caller
 * then reports the licence as Invalid.
 */
using System;
using System.Net.Http;
using Briretro.BLL.Objects;
using Newtonsoft.Json;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Reaches the Meldevia licence portal at the app setting "LicensePortalUrl".
    /// </summary>
    public class MeldeviaLicenseManager
    {
        public enum httpMethod
        {
            GET,
            POST
        }

        /// <summary>
        /// One client, static, shared by every instance of the manager and every thread that calls
        /// it.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ILogger _logger;

        public MeldeviaLicenseManager(IAppSettingsManager appSettingsManager, ILogger logger)
        {
            _appSettingsManager = appSettingsManager;
            _logger = logger;
        }

        public LicenseInformation GetMeldeviaLicenseInformation()
        {
            var response = CallLicensePortalUrl("/api/license/" + _appSettingsManager.ClientId, httpMethod.GET, null);
            // A null body means the portal refused or could not be reached. The result is then
            // built here as Invalid, with this application's AppUrl. A successful answer keeps
            // whatever AppUrl the portal's JSON holds.
            if (string.IsNullOrEmpty(response))
            {
                return new LicenseInformation { LicenseStatus = LicenseStatus.Invalid, AppUrl = _appSettingsManager.AppUrl };
            }
            return JsonConvert.DeserializeObject<LicenseInformation>(response);
        }

        /// <summary>
        /// Returns the body of the portal's answer, or null when the portal refuses or can not be reached.
        /// </summary>
        public string CallLicensePortalUrl(string relativeUrl, httpMethod method, HttpContent content)
        {
            // TrimEnd keeps a trailing slash in the setting from doubling the one the path starts
            // with. When the setting is missing, the URL is only the relative path; SendAsync then
            // throws, and the catch below turns that into null.
            var url = _appSettingsManager.GetAppSetting("LicensePortalUrl")?.TrimEnd('/') + relativeUrl;
            try
            {
                var request = new HttpRequestMessage(method == httpMethod.POST ? HttpMethod.Post : HttpMethod.Get, url) { Content = content };
                var response = Client.SendAsync(request).ConfigureAwait(false).GetAwaiter().GetResult();
                var body = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // The body is read before the status check so that a refusal can be logged
                // together with what the portal said.
                if (!response.IsSuccessStatusCode)
                {
                    _logger.Error($"The licence portal refused {relativeUrl}: {(int)response.StatusCode} {body}");
                    return null;
                }
                return body;
            }
            catch (Exception e)
            {
                _logger.Error($"Can not reach the licence portal at {url}", e);
                return null;
            }
        }
    }
}
