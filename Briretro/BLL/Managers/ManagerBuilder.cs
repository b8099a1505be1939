/*
 * Server-side managers for setup, settings and user tokens. OmniaInstallationManager routes every
 * installation, progress and consent request through MeldeviaLicenseManager.CallLicensePortalUrl
 * with the configured client id and JSON-deserializes the reply. Tenant info is cached in the
 * OmniaSetting table after the first portal lookup. SqlSettingsManager keeps key/value rows in a
 * Settings table through parameterized SQL. TokenManager stores raw JWT strings and ContextToken
 * objects in the cache manager for one hour, keyed by user name and an optional session id, and
 * judges validity from the token's expiry.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Briretro.BLL.Context;
using Briretro.BLL.Objects;
using Briretro.BLL.Objects.Omnia;
using Briretro.BLL.Users.Manager;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Most methods treat an empty portal response as failure and throw. CheckEligible is the
    /// exception.
    /// </summary>
    public class OmniaInstallationManager : IOmniaInstallationManager
    {
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ILogger _logger;
        private readonly IUnitOfWork _unitOfWork;
        private readonly MeldeviaLicenseManager _meldeviaLicenseManager;

        public OmniaInstallationManager(IAppSettingsManager appSettingsManager, ILogger logger, IUnitOfWork unitOfWork, MeldeviaLicenseManager meldeviaLicenseManager)
        {
            _appSettingsManager = appSettingsManager;
            _logger = logger;
            _unitOfWork = unitOfWork;
            _meldeviaLicenseManager = meldeviaLicenseManager;
        }

        /// <summary>
        /// Deserializes the reply as a JSON boolean directly, without the empty-response check the
        /// other portal calls make.
        /// </summary>
        public bool CheckEligible()
        {
            var response = _meldeviaLicenseManager.CallLicensePortalUrl("/api/omnia/checkEligible?tenantId=" + _appSettingsManager.ClientId, MeldeviaLicenseManager.httpMethod.GET, null);
            return JsonConvert.DeserializeObject<bool>(response);
        }

        /// <summary>
        /// The site name is the first dot-separated label of the TenantSiteUrl host; for example,
        /// "team.example.com" gives "team". String.Split always returns at least one element, so
        /// the guard holds whenever the URI parses. An empty portal reply is logged and then
        /// thrown.
        /// </summary>
        public InstallResponseDto Install(HostingRegions region)
        {
            var request = new InstallRequestDto { Region = region, ClientId = _appSettingsManager.ClientId };
            var tenantSiteUri = new Uri(_appSettingsManager.GetAppSetting("TenantSiteUrl"));
            var hostParts = tenantSiteUri.Host.Split('.');
            if (hostParts.Length >= 1)
            {
                request.SiteName = hostParts[0];
            }

            _logger.Info($"Omnia installation started for region: {region}, site name: {request.SiteName} and clientId: {request.ClientId}");

            var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
            var response = _meldeviaLicenseManager.CallLicensePortalUrl("/api/omnia/install", MeldeviaLicenseManager.httpMethod.POST, content);
            if (string.IsNullOrEmpty(response))
            {
                _logger.Error("Omnia installation failed: check logs for more details.");
                throw new Exception("Omnia installation failed: check logs for more details.");
            }

            var result = JsonConvert.DeserializeObject<InstallResponseDto>(response);
            _logger.Info("Finish omnia installation with result: " + result.OmniaTenantId);
            return result;
        }

        /// <summary>
        /// Reads progress by client id in the URL path and throws on an empty reply.
        /// </summary>
        public InstallProgressResponseDto GetInstallationProgress()
        {
            var response = _meldeviaLicenseManager.CallLicensePortalUrl("/api/omnia/progress/" + _appSettingsManager.ClientId, MeldeviaLicenseManager.httpMethod.GET, null);
            if (string.IsNullOrEmpty(response))
            {
                throw new Exception("Can not get Omnia installation progress: check logs for more details.");
            }
            return JsonConvert.DeserializeObject<InstallProgressResponseDto>(response);
        }

        /// <summary>
        /// Same pattern as progress, but the client id is passed as a tenantId query parameter.
        /// </summary>
        public OmniaSetupStep GetCurrentStep()
        {
            var response = _meldeviaLicenseManager.CallLicensePortalUrl("/api/omnia/install/currentStep?tenantId=" + _appSettingsManager.ClientId, MeldeviaLicenseManager.httpMethod.GET, null);
            if (string.IsNullOrEmpty(response))
            {
                throw new Exception("Can not get Omnia installation progress: check logs for more details.");
            }
            return JsonConvert.DeserializeObject<OmniaSetupStep>(response);
        }

        /// <summary>
        /// The reply is a JSON string, so it is deserialized to unquote it.
        /// </summary>
        public string GetConsentLink()
        {
            var response = _meldeviaLicenseManager.CallLicensePortalUrl("/api/omnia/consent/" + _appSettingsManager.ClientId, MeldeviaLicenseManager.httpMethod.GET, null);
            if (string.IsNullOrEmpty(response))
            {
                throw new Exception("Can not get Omnia consent link: check logs for more details.");
            }
            return JsonConvert.DeserializeObject<string>(response);
        }

        /// <summary>
        /// Throws on an empty reply; otherwise parses a JSON boolean.
        /// </summary>
        public bool HasConsent()
        {
            var response = _meldeviaLicenseManager.CallLicensePortalUrl("/api/omnia/consent/check/" + _appSettingsManager.ClientId, MeldeviaLicenseManager.httpMethod.GET, null);
            if (string.IsNullOrEmpty(response))
            {
                throw new Exception("Can not get check consent status, check logs for more details.");
            }
            return JsonConvert.DeserializeObject<bool>(response);
        }

        /// <summary>
        /// Checks the database first. When a setting row exists, the info is built from it without
        /// calling the portal. Otherwise it is fetched from the portal, stored and returned. The
        /// method contains no await, so all of this runs before the task is handed back.
        /// </summary>
        public async Task<SimpleOmniaTenantDto> GetOmniaTenantInfo()
        {
            var repository = _unitOfWork.GetRepository<OmniaSetting>();
            var setting = repository.Query().FirstOrDefault();
            if (setting != null)
            {
                // ExtendedProperties is parsed dynamically. The null-conditional chain yields a
                // null setup-wizard URL when the property is absent.
                dynamic extendedProperties = JsonConvert.DeserializeObject<object>(setting.ExtendedProperties);
                var tenantInfo = new SimpleOmniaTenantDto
                {
                    HomePageUrl = setting.OmniaUrl,
                    AdminUrl = setting.OmniaAdminUrl
                };
                tenantInfo.SetupWizardUrl = extendedProperties?.OmniaSetupWizardUrl?.ToString();
                return tenantInfo;
            }

            var response = _meldeviaLicenseManager.CallLicensePortalUrl("/api/omnia/tenant/" + _appSettingsManager.ClientId, MeldeviaLicenseManager.httpMethod.GET, null);
            if (string.IsNullOrEmpty(response))
            {
                throw new Exception("Can not get check consent status, check logs for more details.");
            }

            var tenant = JsonConvert.DeserializeObject<SimpleOmniaTenantDto>(response);
            setting = new OmniaSetting
            {
                OmniaAdminUrl = tenant.AdminUrl,
                OmniaUrl = tenant.HomePageUrl,
                ExtendedProperties = JsonConvert.SerializeObject(new { OmniaSetupWizardUrl = tenant.SetupWizardUrl })
            };
            repository.Add(setting);
            _unitOfWork.SaveChanges();
            return tenant;
        }
    }

    /// <summary>
    /// Writes go through SqlCommand and reads through SqlQuery on the unit of work, with every
    /// value passed as a SQL parameter.
    /// </summary>
    public class SqlSettingsManager : ISqlSettingsManager
    {
        private IUnitOfWork _unitOfWork;

        public SqlSettingsManager(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Updates the row when the key exists and inserts it otherwise. A null value is stored as
        /// DBNull. Date is always set to the server's GETDATE().
        /// </summary>
        public void AddOrUpdateSettings(string key, string value)
        {
            var parameters = new[] {
                new System.Data.SqlClient.SqlParameter("@Key", key),
                new System.Data.SqlClient.SqlParameter("@Value", (object)value ?? DBNull.Value)
            };

            var query = @"IF NOT EXISTS(SELECT TOP (1) * FROM [Settings] WHERE [Key] = @Key)
                            INSERT INTO [Settings] ([Key], [Value], [Date]) VALUES (@Key, @Value, GETDATE())
                        ELSE
                            UPDATE [Settings] SET [Value] = @Value, [Date] = GETDATE() WHERE [Key] = @Key";

            _unitOfWork.SqlCommand(query, parameters);
        }

        /// <summary>
        /// Returns the most recent row by Date for the key, or null when there is none.
        /// </summary>
        public Setting GetSettings(string key)
        {
            var parameters = new[] { new System.Data.SqlClient.SqlParameter("@Key", key) };
            var query = @"SELECT TOP (1) [Key], [Value], [Date] FROM [Settings] WHERE [Key] = @Key ORDER BY [Date] DESC";
            return _unitOfWork.SqlQuery<Setting>(query, parameters).FirstOrDefault();
        }

        public void RemoveSettings(string key)
        {
            var parameters = new[] { new System.Data.SqlClient.SqlParameter("@Key", key) };
            var query = @"DELETE FROM [Settings] WHERE [Key] = @Key";
            _unitOfWork.SqlCommand(query, parameters);
        }

    }

    /// <summary>
    /// Properties match the selected column names so SqlQuery can map rows onto it.
    /// </summary>
    public class Setting
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public DateTimeOffset Date { get; set; }
    }

    /// <summary>
    /// App tokens are stored as strings and context tokens as ContextToken objects, each with a
    /// one-hour cache lifetime regardless of the JWT's own expiry.
    /// </summary>
    public class TokenManager : ITokenManager
    {
        private readonly ICacheManager _cacheManager;
        private readonly IUserInfo _userInfo;
        private readonly Factories.ISharepointContextFactory _sharepointContextFactory;

        /// <summary>
        /// Both prefixes end in ".", and session keys add another ".". So user "alice" with session
        /// "S1" is stored under "userAppToken..S1.alice", and without a session under
        /// "userAppToken.alice".
        /// </summary>
        const string userAppTokenKey = "userAppToken.";
        const string userContextTokenKey = "userContextToken.";
        public TokenManager(ICacheManager cacheManager, IUserInfo userInfo, Factories.ISharepointContextFactory sharepointContextFactory)
        {
            _cacheManager = cacheManager;
            _userInfo = userInfo;
            _sharepointContextFactory = sharepointContextFactory;
        }

        /// <summary>
        /// Looks up the current login's non-session token. It is valid only when present and its
        /// ValidTo is later than the current UTC time.
        /// </summary>
        public bool isTokenVaid()
        {
            if (_userInfo == null)
            {
                return false;
            }
            var token = getCurrentToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }
            var jwtToken = decodedToken(token);
            if (jwtToken == null)
            {
                return false;
            }
            return jwtToken.ValidTo > DateTime.UtcNow;
        }

        /// <summary>
        /// The sessionId argument is ignored and the non-session key is always read. IsTokenValid
        /// is forced to false when the token is missing, has no ValidTo, or its local-time expiry
        /// has passed. Otherwise the stored flag is returned unchanged.
        /// </summary>
        public ContextToken validateToken(string userName, string sessionId = "")
        {
            var contextToken = new ContextToken();
            if (_userInfo == null)
            {
                return contextToken;
            }
            contextToken = getContextTokenUser(userName, "");
            if (contextToken == null || !contextToken.ValidTo.HasValue || contextToken.ValidTo.Value.ToLocalTime() < DateTime.Now)
            {
                if (contextToken == null)
                {
                    contextToken = new ContextToken();
                }
                contextToken.IsTokenValid = false;
            }
            return contextToken;
        }

        /// <summary>
        /// The user name comes from the unique_name claim, and a token without that claim fails on
        /// .Value. The context token is cached under the non-session key whatever sessionId is
        /// passed.
        /// </summary>
        public ContextToken setNewContextToken(string token, string sessionId = "")
        {
            var jwtToken = decodedToken(token);
            var userName = jwtToken.Claims.FirstOrDefault(c => c.Type == "unique_name").Value;
            var key = userContextTokenKey + userName;
            var contextToken = new ContextToken(token)
            {
                IsTokenValid = true,
                ValidTo = jwtToken.ValidTo.ToLocalTime()
            };
            _cacheManager.AddOrUpdate(key, contextToken, new TimeSpan(1, 0, 0));
            return contextToken;
        }

        /// <summary>
        /// Session-aware variant of the check above. It reads the token through getTokenUser with
        /// the given session id.
        /// </summary>
        public bool isTokenVaid(string userName, string sessionId = "")
        {
            if (_userInfo == null)
            {
                return false;
            }
            var token = getTokenUser(userName, sessionId);
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }
            var jwtToken = decodedToken(token);
            if (jwtToken == null)
            {
                return false;
            }
            return jwtToken.ValidTo > DateTime.UtcNow;
        }

        /// <summary>
        /// Uses the same key layout that getTokenUser reads. It returns true whenever caching does
        /// not throw.
        /// </summary>
        public bool setNewToken(string token, string sessionId = "")
        {
            var jwtToken = decodedToken(token);
            var userName = jwtToken.Claims.FirstOrDefault(c => c.Type == "unique_name").Value;
            string key;
            if (!string.IsNullOrEmpty(sessionId))
            {
                key = userAppTokenKey + "." + sessionId + "." + userName;
            }
            else
            {
                key = userAppTokenKey + userName;
            }
            _cacheManager.AddOrUpdate(key, token, new TimeSpan(1, 0, 0));
            return true;
        }

        /// <summary>
        /// Only finds tokens stored without a session id whose unique_name equals the current
        /// LoginName.
        /// </summary>
        public string getCurrentToken()
        {
            var key = userAppTokenKey + _userInfo.LoginName;
            return _cacheManager.Get(key)?.DeserializeValue<string>();
        }

        /// <summary>
        /// Mirrors the key layout of the writers. It returns null when nothing is cached under the
        /// key.
        /// </summary>
        public ContextToken getContextTokenUser(string userName, string sessionId = "")
        {
            string key;
            if (!string.IsNullOrEmpty(sessionId))
            {
                key = userContextTokenKey + "." + sessionId + "." + userName;
            }
            else
            {
                key = userContextTokenKey + userName;
            }
            return _cacheManager.Get(key)?.DeserializeValue<ContextToken>();
        }

        public string getTokenUser(string userName, string sessionId = "")
        {
            string key;
            if (!string.IsNullOrEmpty(sessionId))
            {
                key = userAppTokenKey + "." + sessionId + "." + userName;
            }
            else
            {
                key = userAppTokenKey + userName;
            }
            return _cacheManager.Get(key)?.DeserializeValue<string>();
        }

        /// <summary>
        /// Only parses the JWT. The signature and issuer are not validated, and callers check
        /// ValidTo themselves.
        /// </summary>
        private JwtSecurityToken decodedToken(string token)
        {
            return new JwtSecurityTokenHandler().ReadJwtToken(token);
        }
    }
}
