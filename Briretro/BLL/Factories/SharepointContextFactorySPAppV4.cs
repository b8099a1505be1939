/*
 * Builds SharePoint CSOM ClientContext objects in two ways: user contexts from a serializable
 * context token cached per host URL, user login and session, and app-only contexts signed with a
 * certificate fetched from Azure Key Vault. CheckRedirectionStatus and createUserContextToken
 * create the user context and store it through the cache manager, and TryLoadSpContext reads it
 * back for GetClientContext, Token, TokenValidTo and ValidateToken. Cache keys come from the
 * current request's SPHostUrl and userLoginName query values plus the session id from
 * IContextData. A static unit-testing context, when set, is returned by GetClientContext(string)
 * and both GetAppOnlyClientContext overloads.
 */
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using Microsoft.Azure.Services.AppAuthentication;
using Microsoft.Identity.Client;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using Newtonsoft.Json;
using PnP.Framework;
using PnP.Framework.Provisioning.Providers.Xml;
using PnP.Framework.Utilities;
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Briretro.BLL.Cache;
using Briretro.BLL.Context;
using Briretro.BLL.Extensions;
using Briretro.BLL.Factories.SharepointContextV4;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Utilities;


namespace Briretro.BLL.Factories
{
    public class SharepointContextFactorySPAppV4 : SharepointContextFactoryBase, ISharepointContextFactory
    {
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly IContextData _contextData;
        private readonly ICacheManager _cacheManager;
        private readonly ILogger _logger;
        /// <summary>
        /// Static, so one value is shared by every instance; only the SetUnitTestingContext
        /// overloads assign it.
        /// </summary>
        private static ClientContext unitTestingClientContext = null;

        /// <summary>
        /// These app-only credential fields are static, so every constructor call overwrites them
        /// for all instances, and GetAuthManager sees the settings read by the latest construction.
        /// </summary>
        private static string clientSecret = "";
        private static string tenantId = "";
        private static string clientId = "";
        private static string certificateKeyVaultName = "";
        private static string certificateName = "";
        private static string additionallyAllowedTenants = "";


        public SharepointContextFactorySPAppV4(IAppSettingsManager appSettingsManager, IContextData contextData, ICacheManager cacheManager, ILogger logger) : base(appSettingsManager, logger)
        {
            _appSettingsManager = appSettingsManager;
            _contextData = contextData;
            _cacheManager = cacheManager;
            _logger = logger;
            loadValuesFromConfig();
        }

        /// <summary>
        /// Only clientId and clientSecret have null replaced; tenantId and the Key Vault names keep
        /// whatever GetAppSetting returns.
        /// </summary>
        private void loadValuesFromConfig()
        {
            clientId = _appSettingsManager.ClientId ?? ""; //Azure AD app Registration Client Id
            clientSecret = _appSettingsManager.GetAppSetting("ClientSecret") ?? ""; //Azure AD app Client Secret for app-only connection
            tenantId = _appSettingsManager.GetAppSetting("tenantId"); //your sharepoint tenant
            certificateKeyVaultName = _appSettingsManager.GetAppSetting("certificateKeyVaultNameContext");
            certificateName = _appSettingsManager.GetAppSetting("certificateNameContext");
            additionallyAllowedTenants = _appSettingsManager.GetAppSetting("additionallyAllowedTenants");

        }


        /// <summary>
        /// Throws when no session id resolves, so every key that appends it fails outside a
        /// session.
        /// </summary>
        private string SessionId
        {
            get
            {
                var sessionId = _contextData.GetSessionId();
                if (string.IsNullOrEmpty(sessionId))
                {
                    throw new ArgumentException("Current thread was not able to resolve a session id");
                }
                return sessionId;

            }
        }
        /// <summary>
        /// Returns null outside a web request, which makes TryLoadSpContext return null. Example:
        /// SPHostUrl "H", userLoginName "U1", session "s1" gives "SPContextKey.H.u1.s1";
        /// lowercasing the login makes logins that differ only in case share one entry.
        /// </summary>
        private string SPContextKey
        {
            get
            {
                if (!_contextData.IsWebContext)
                {
                    return null;
                }

                return "SPContextKey." + _contextData.GetHttpContext().Request.QueryString["SPHostUrl"]+"."+_contextData.GetHttpContext().Request.QueryString["userLoginName"]?.ToLower() + "." + SessionId;
            }
        }
        /// <summary>
        /// Same shape as SPContextKey without the session id, except that an SPHostUrl of
        /// "undefined" is replaced by the tenantsiteurl setting; TryLoadSpContext appends the
        /// session id itself.
        /// </summary>
        private string SPContextKeyNoSessionId
        {
            get
            {
                if (!_contextData.IsWebContext)
                {
                    return null;
                }
                return "SPContextKey." + (_contextData.GetHttpContext().Request.QueryString["SPHostUrl"] == "undefined" ? _appSettingsManager.GetAppSetting("tenantsiteurl") : _contextData.GetHttpContext().Request.QueryString["SPHostUrl"]) + "." + _contextData.GetHttpContext().Request.QueryString["userLoginName"]?.ToLower();
            }
        }
        /// <summary>
        /// Null when no cached context can be loaded.
        /// </summary>
        public DateTime? TokenValidTo
        {
            get
            {
                return  TryLoadSpContext()?._contextTokenValidTo;
        }
        }
        /// <summary>
        /// Returns the first item of the cached host access token tuple, unlike
        /// GetCurrentUserToken, which returns the context token.
        /// </summary>
        public string Token
        {
            get
            {

                return TryLoadSpContext()?.userAccessTokenForSPHost.Item1;
            }

        }

        public bool ValidateToken()
        {
            SharePointAcsSerializableContext spcontext = TryLoadSpContext();
            if (spcontext != null)
            {
                return spcontext._contextTokenValidTo.Value > DateTime.UtcNow;
            }
            else
            {
                return false;

            }
        }

        /// <summary>
        /// Recreates and caches the user context when none is cached or it expires within 31
        /// minutes of now in UTC.
        /// </summary>
        public void createUserContextToken(string token = "", string sessionId = "")
        {
            SharePointAcsSerializableContext spContext = TryLoadSpContext();
            // Example: a token valid until 10:20 UTC checked at 10:00 is below the 10:31
            // threshold, so a new context is created.
            if (spContext == null || spContext._contextTokenValidTo < DateTime.Now.ToUniversalTime().AddMinutes(31))
            {
                try
                {
                    spContext = TryCreateSpContext(token);
                }
                catch (Exception)
                {
                    // Any creation failure collapses to null, so callers only ever see the generic
                    // exception below.
                    spContext = null;
                }
                if (spContext != null)
                {
                    SaveUserSpContextToken(spContext);
                }
                else
                {

                    throw new Exception($"Fail creating sp context");
                }
            }
        }

        /// <summary>
        /// The provider builds the context from the current request, optionally from the supplied
        /// token string.
        /// </summary>
        private SharePointAcsSerializableContext TryCreateSpContext(string token = "")
        {
            var httpContext = new HttpContextWrapper(_contextData.GetHttpContext());

            var spHostUrl = SharePointAcsSerializableContext.GetSPHostUrl(httpContext.Request);
            var tenantSiteUrl = _appSettingsManager.GetAppSetting("TenantSiteUrl");

            if (spHostUrl == null && !string.IsNullOrWhiteSpace(tenantSiteUrl))
            {
                spHostUrl = new Uri(tenantSiteUrl);
                GetRedirectUrl(spHostUrl);
            }

            var spContext = SharePointAcsSerializableContextProvider.CreateSharePointContext(httpContext.Request, token);

            return spContext;

        }

        /// <summary>
        /// Tries three cache lookups in order: the exact session key, the key without session id
        /// plus the session id, and the first key under "UserInfoCurrentPrincipal." plus the
        /// session id. Only the second lookup checks expiry.
        /// </summary>
        private SharePointAcsSerializableContext TryLoadSpContext()
        {
            if (SPContextKey != null)
            {
                var spacontent = _cacheManager.Get(SPContextKey)?.DeserializeValue<SharePointAcsSerializableContext>();

                //new registered site: this session's context, with an "undefined" SPHostUrl the tenant site's
                if (spacontent == null)
                {
                    // The array holds a single key, so the loop runs once; that key differs from
                    // SPContextKey only when SPHostUrl is "undefined", because the tenant site URL
                    // then takes its place.
                    var spcontentArray = new[] { SPContextKeyNoSessionId + "." + SessionId };
                    foreach (string key in spcontentArray)
                    {
                        spacontent = _cacheManager.Get(key ?? "")?.DeserializeValue<SharePointAcsSerializableContext>();
                        // An entry that is already expired is discarded, leaving null for the next
                        // lookup.
                        if (spacontent?._contextTokenValidTo > DateTime.UtcNow)
                            break;
                        spacontent = null;
                    }
                }
                if (spacontent == null)
                {
                    try
                    {
                        // GetAllKeys narrows the keys by the session prefix and the filter keeps
                        // those starting with "UserInfoCurrentPrincipal"; if none remains, the
                        // empty key is looked up instead.
                        spacontent = _cacheManager.Get(_cacheManager.GetAllKeys("UserInfoCurrentPrincipal." + SessionId).Where(c => c.StartsWith("UserInfoCurrentPrincipal")).FirstOrDefault() ?? "")?.DeserializeValue<SharePointAcsSerializableContext>();
                    }
                    catch (Exception ex)
                    {
                        // Cache errors are logged and the lookup result stays null.
                        _logger.Error("Error while trying to get context from cache: ", ex.Message);
                    }
                }

                return spacontent;

            }
            return null;
        }

        /// <summary>
        /// Cache lifetime equals the remaining token lifetime, for example 45 minutes left on the
        /// token gives a 45-minute cache entry.
        /// </summary>
        private void SaveSpContext(SharePointAcsSerializableContext spContext)
        {
            _cacheManager.AddOrUpdate(SPContextKey, spContext, spContext._contextTokenValidTo.Value - DateTime.UtcNow);
        }

        private void SaveUserSpContextToken(SharePointAcsSerializableContext spContext)
        {
            // Before storing, clears entries matching the current key followed by the "*" pattern,
            // so the fresh context replaces older ones for the same host, user and session.
            _cacheManager.RemoveAll(SPContextKey + "*");
            _cacheManager.AddOrUpdate(SPContextKey, spContext, spContext._contextTokenValidTo.Value - DateTime.UtcNow);
        }
 
        /// <summary>
        /// Decides in this order: no SPHostUrl but a tenant site setting means redirect; a missing
        /// host or one outside the tenant site means CanNotRedirect; a newly created context, else
        /// a cached one, means Ok; otherwise redirect to the token request URL.
        /// </summary>
        public RedirectionStatus CheckRedirectionStatus(out Uri redirectUrl)
        {
            redirectUrl = null;

            var httpContext = new HttpContextWrapper(_contextData.GetHttpContext());


            var tenantSiteUrl = _appSettingsManager.GetAppSetting("TenantSiteUrl");

            // The feature toggle, when active, turns off the check that the host URL lies under
            // the tenant site URL.
            var skipSPHostUrlInValidation = Ioc.Resolve<IFeatureToggleManager>().IsActive("SkipSPHostUrlValidationInRedirect");

            var spHostUrl = SharePointAcsSerializableContext.GetSPHostUrl(httpContext.Request);
            if (spHostUrl == null && !string.IsNullOrWhiteSpace(tenantSiteUrl))
            {
                spHostUrl = new Uri(tenantSiteUrl);
                redirectUrl = GetRedirectUrl(spHostUrl);
                return RedirectionStatus.ShouldRedirect;
            }

            // The prefix check is case-insensitive; with the toggle off, a host URL not starting
            // with the TenantSiteUrl value cannot be redirected.
            if (spHostUrl == null || (!skipSPHostUrlInValidation && !spHostUrl.AbsoluteUri.StartsWith(tenantSiteUrl, StringComparison.InvariantCultureIgnoreCase)))
            {
                return RedirectionStatus.CanNotRedirect;
            }

            
            // A context built from the current request takes precedence and is cached; the cached
            // one is used only when creation yields null.
            SharePointAcsSerializableContext spContext = TryCreateSpContext();
            if (spContext != null)
            {
                SaveSpContext(spContext);
                return RedirectionStatus.Ok;
            }

            spContext = TryLoadSpContext();
            if (spContext != null)
            {
                return RedirectionStatus.Ok;
            }
            redirectUrl = GetRedirectUrl(spHostUrl);
            return RedirectionStatus.ShouldRedirect;
        }


        /// <summary>
        /// Builds the URL that asks SharePoint for an app context token and returns the browser to
        /// the current page with {StandardTokens} expanded.
        /// </summary>
        private Uri GetRedirectUrl(Uri spHostUrl)
        {
            var redirectUrl = _contextData.GetHttpContext().Request.Url;
            var nvc = HttpUtility.ParseQueryString(redirectUrl.Query);
            // Strips the standard SharePoint query parameters so the expanded {StandardTokens}
            // supplies them afresh.
            nvc.Remove("SPHostUrl");
            nvc.Remove("SPAppWebUrl");
            nvc.Remove("SPLanguage");
            nvc.Remove("SPClientTag");
            nvc.Remove("SPProductNumber");
            var baseUrl = new UriBuilder(redirectUrl);
            baseUrl.Query = nvc.ToString();
            var returnUrl = baseUrl.Uri.AbsoluteUri;

            // Example: a remaining query "?a=1" becomes "?{StandardTokens}&a=1", while a URL with
            // no query gets "?{StandardTokens}" appended.
            if (returnUrl.Contains("?") || returnUrl.Contains("&"))
            {
                returnUrl = returnUrl.Insert(returnUrl.IndexOf("?") + 1, "{StandardTokens}&");
            }
            else
            {
                returnUrl += "?{StandardTokens}";
            }
            // The return URL is escaped because it travels as a single query value of the token
            // request URL.
            return new Uri(TokenHelper.GetAppContextTokenRequestUrl(spHostUrl.AbsoluteUri, Uri.EscapeDataString(returnUrl)), UriKind.Absolute);
        }

        /// <summary>
        /// Requires a cached, unexpired user context; otherwise TokenExpiredException tells the
        /// caller to obtain a new token, for example through CheckRedirectionStatus.
        /// </summary>
        public ClientContext GetClientContext(string url)
        {
            if (unitTestingClientContext != null)
            {
                return unitTestingClientContext;
            }
            SharePointAcsSerializableContext spContext = TryLoadSpContext();
            if (spContext == null || spContext._contextTokenValidTo < DateTime.UtcNow)
            {
                throw new TokenExpiredException();
            }

            return AuthenticationManager.CreateWithAccessToken(EncryptionUtility.ToSecureString(spContext._contextToken)).GetContext(url);
        }

        /// <summary>
        /// Signs in with user name and password through PnP; a null username throws, and password
        /// must then be non-null because its characters are copied into a SecureString.
        /// </summary>
        public static void SetUnitTestingContext(string spHostUrl, string username = null, string password = null)
        {
            if (username != null)
            {
                var ss = new System.Security.SecureString();
                Array.ForEach(password.ToCharArray(), ss.AppendChar);
                var spo = new SharePointOnlineCredentials(username, ss);

                unitTestingClientContext = PnP.Framework.AuthenticationManager.CreateWithCredentials(username, ss).GetContext(spHostUrl);
            }
            else
            {
                throw new ArgumentNullException(nameof(username));
            }
        }

        public static void SetUnitTestingContext(ClientContext context)
        {
            unitTestingClientContext = context;
        }

        /// <summary>
        /// Any failure while acquiring the token yields null instead of an exception.
        /// </summary>
        public string GetAppOnlyAccessToken(string url)
        {
            try
            {
                return GetApponlyAccessToken(url);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public ClientContext GetClientContext()
        {

            // A missing or "undefined" SPHostUrl falls back to the tenantsiteurl setting.
            string url = _contextData.GetHttpContext().Request.QueryString["SPHostUrl"] == "undefined" || _contextData.GetHttpContext().Request.QueryString["SPHostUrl"]==null? _appSettingsManager.GetAppSetting("tenantsiteurl") : _contextData.GetHttpContext().Request.QueryString["SPHostUrl"];
            return GetClientContext(url);
        }
        /// <summary>
        /// Create an app-only SPClientContext; the given credentials are not used
        /// </summary>
        /// <param name="url"></param>
        /// <param name="credentials"></param>
        /// <returns></returns>
        public ClientContext GetClientContext(string url, System.Net.ICredentials credentials)
        {
            return GetAuthManager().GetContext(url);
        }

        /// <summary>
        /// Each call fetches the certificate from Key Vault again and builds a new
        /// AuthenticationManager from the static credential fields.
        /// </summary>
        public AuthenticationManager GetAuthManager()
        {
            return new AuthenticationManager(clientId, GetKeyVaultCertificate(certificateKeyVaultName, certificateName, clientId, clientSecret, tenantId), tenantId);
        }

        private static   X509Certificate2 GetKeyVaultCertificate(string keyvaultName, string name, string clientId, string clientSecret, string tentantId)
        {
            // Key Vault reads retry up to 5 times with exponential back-off starting at 2 seconds
            // and capped at 16 seconds.
            var secretClientOptions = new SecretClientOptions
            {
                Retry =
                {
                    Delay= TimeSpan.FromSeconds(2),
                    MaxDelay = TimeSpan.FromSeconds(16),
                    MaxRetries = 5,
                    Mode = Azure.Core.RetryMode.Exponential
                 }
            };
            // The vault URL is built from the configured vault name, and the client authenticates
            // with the app registration's client secret.
            var client = new SecretClient(new Uri($"https://{keyvaultName}.vault.azure.net/"), new ClientSecretCredential(tenantId, clientId, clientSecret, new ClientSecretCredentialOptions { AdditionallyAllowedTenants = { additionallyAllowedTenants } }), secretClientOptions);

            // The secret value is Base64-decoded into certificate bytes and loaded into the
            // machine key store.
            return new X509Certificate2(Convert.FromBase64String(client.GetSecret(name).Value.Value), string.Empty, X509KeyStorageFlags.MachineKeySet);
        }

        public ClientContext GetSearchUserClientContext(string url)
        {
            return GetSearchUserClientContext(this, url);
        }

        public ClientContext GetClientContext(string url, string accesstoken)
        {
            return AuthenticationManager.CreateWithAccessToken(EncryptionUtility.ToSecureString(accesstoken)).GetContext(url);
        }

        public ClientContext GetAppOnlyClientContext()
        {
            if (unitTestingClientContext != null)
            {
                return unitTestingClientContext;
            }
            var httpContext = _contextData.GetHttpContext();

            // Rejects a missing, empty or "undefined" SPHostUrl and points the caller to the
            // overload that takes a URL.
            if (httpContext == null || httpContext.Request == null || string.IsNullOrEmpty(httpContext.Request.QueryString["SPHostUrl"]) || httpContext.Request.QueryString["SPHostUrl"] == "undefined")
            {
                throw new Exception($"{nameof(GetAppOnlyClientContext)}() needs querystring 'SPHostUrl', use {nameof(GetAppOnlyClientContext)}(string url) instead");
            }

            var url = httpContext.Request.QueryString["SPHostUrl"];
            return GetAppOnlyClientContext(url);
        }
        public ClientContext GetAppOnlyClientContext(string url)
        {
            if (unitTestingClientContext != null)
            {
                return unitTestingClientContext;
            }
            ClientContext cc = GetAuthManager().GetContext(url);
            // Requests the access token at once, so an authentication failure throws here and not
            // at a later query.
            cc.GetAccessToken();
            return cc;
        }

        private string GetApponlyAccessToken(string url)
        {
            return GetAuthManager().GetContext(url).GetAccessToken();
        }

        /// <summary>
        /// Requires the AdminSiteUrl setting; it throws when that setting is empty or missing.
        /// </summary>
        public ClientContext GetAppOnlyAdminClientContext()
        {
            var adminSiteUrl = _appSettingsManager.GetAppSetting("AdminSiteUrl");
            if (string.IsNullOrEmpty(adminSiteUrl))
            {
                throw new Exception($"{nameof(GetAppOnlyAdminClientContext)}() needs appsetting 'AdminSiteUrl'");
            }
            return GetAuthManager().GetContext(adminSiteUrl);
        }

        /// <summary>
        /// The spHostUrl argument does not affect the result; the cached context token is returned,
        /// or null when none is cached.
        /// </summary>
        public string GetCurrentUserToken(string spHostUrl = null)
        {
            return TryLoadSpContext()?._contextToken;
        }

        internal string Verify_GetClientAccessToken()
        {
            return null;
        }

        internal string Verify_GetAppOnlyAccessToken()
        {
            return null;
        }

        internal string Verify_GetAdminAppOnlyAccessToken()
        {
            var adminSiteUrl = _appSettingsManager.GetAppSetting("AdminSiteUrl");
            return GetApponlyAccessToken(adminSiteUrl);
        }

        /// <summary>
        /// Gets the "SPHostUrl" query string value of the current request.
        /// </summary>
        /// <returns>The url, or null when there is no current request</returns>
        public string GetSpHostUrl()
        {
            try
            {
                // Any exception while reading the request also yields null.
                return HttpContext.Current?.Request?.QueryString["SPHostUrl"];
            }
            catch
            {
                return null;
            }
        }

        public string GetRealmFromTargetUrl(string url)
        {
            return TokenHelper.GetRealmFromTargetUrl(new Uri(url));
        }

        // Customize the user agent string for client context
        public void EnsureUserAgentString()
        {
            string s = _appSettingsManager.GetAppSetting("CustomUserAgentCSOM");
            if (!string.IsNullOrWhiteSpace(s))
            {
                TokenHelper.UserAgentString = s;
            }
        }
    }
}
