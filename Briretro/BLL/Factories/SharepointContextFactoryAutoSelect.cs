/*
 * Routes each ISharepointContextFactory call to one of the injected concrete factories. Calls made
 * for the current user, including token validation, go to the AAD factory. App-only calls,
 * app-only token lookup and realm lookup go to the V3 or V4 factory, chosen from settings on every
 * call. The two URL-only GetClientContext overloads first look for a MeldeviaSPToken request
 * header. When that header is present and not disabled by setting, they build a context directly
 * from it for a tenant-host URL, bypassing the AAD factory and its token validation.
 */
using Microsoft.IdentityModel.Tokens;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.UserProfiles;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Claims;
using System.Web;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;

namespace Briretro.BLL.Factories
{
    public class SharepointContextFactoryAutoSelect : SharepointContextFactoryBase, ISharepointContextFactory
    {
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly SharepointContextFactoryAAD _sharepointContextFactoryAAD;
        private readonly SharepointContextFactorySPAppV3 _sharepointContextFactorySPAppV3;
        private readonly SharepointContextFactorySPAppV4 _sharepointContextFactorySPAppV4;
        private readonly SharepointContextFactorySaaS _sharepointContextFactorySaaS;
        internal readonly Lazy<IFeatureToggleManager> _featureToggleManager = Ioc.ResolveLazy<IFeatureToggleManager>();

        public SharepointContextFactoryAutoSelect(IAppSettingsManager appSettingsManager, SharepointContextFactoryAAD sharepointContextFactoryAAD, SharepointContextFactorySPAppV3 sharepointContextFactorySPAppV3, SharepointContextFactorySPAppV4 sharepointContextFactorySPAppV4, SharepointContextFactorySaaS sharepointContextFactorySaaS, ILogger logger) : base(appSettingsManager, logger)
        {
            _appSettingsManager = appSettingsManager;
            _sharepointContextFactoryAAD = sharepointContextFactoryAAD;
            _sharepointContextFactorySPAppV3 = sharepointContextFactorySPAppV3;
            _sharepointContextFactorySPAppV4 = sharepointContextFactorySPAppV4;
            _sharepointContextFactorySaaS = sharepointContextFactorySaaS;
        }

        private ISharepointContextFactory GetCurrentAppOnlyFactory()
        {
            // Example: with UseV4TokenFactory unset and no certificate path, V4 is chosen; the
            // comparison is exact, so "False" also selects V4.
            if (_appSettingsManager.GetAppSetting("UseV4TokenFactory") == "false" || !string.IsNullOrEmpty(_appSettingsManager.GetAppSetting("ClientSigningCertificatePath")))
            {
                // If we are using a certificate, use the v3 context factory. Otherwise, we are using a secret and need to use the v4 context factory
                return _sharepointContextFactorySPAppV3;
            }
            else
            {
                return _sharepointContextFactorySPAppV4;
            }
        }
        /// <summary>
        /// Always the AAD factory, whatever the request headers are.
        /// </summary>
        public ISharepointContextFactory GetCurrentUserContextFactory()
        {
            return _sharepointContextFactoryAAD;
        }

        private bool UseAADFactory()
        {
            bool bUseAAD = false;
            try
            {
                if (_featureToggleManager.Value.IsInactive("AutoSelectContextFactoryByAuthHeader"))
                {
                    // Select AAD context factory if x-meldevia-rest header is present
                    bUseAAD = (HttpContext.Current != null) && (HttpContext.Current.Handler != null) &&
                       (HttpContext.Current.Request.Headers.AllKeys
                       .Any(x => x.ToLower() == "x-meldevia-rest"));
                }
                else
                {
                    // Select AAD context factory if x-meldevia-rest header is present or if Authorization header is present and begins with "Bearer "
                    bUseAAD = (HttpContext.Current != null) && (HttpContext.Current.Handler != null) &&
                        (
                            HttpContext.Current.Request.Headers.AllKeys.Any(x => x.ToLower() == "x-meldevia-rest") ||
                            (
                                HttpContext.Current.Request.Headers.AllKeys.Any(x => x.ToLower() == "authorization") &&
                                (
                                    (HttpContext.Current.Request.Headers["Authorization"] ?? "")
                                    .ToLower().StartsWith("bearer ")
                                )
                            )
                        );
                }
            }
            catch { }

            return bUseAAD;
        }
        public RedirectionStatus CheckRedirectionStatus(out Uri redirectUrl)
        {
            // Through the AAD factory, this always yields Ok and a null redirectUrl.
            return (GetCurrentUserContextFactory()).CheckRedirectionStatus(out redirectUrl);
        }

        /// <summary>
        /// These app-only calls re-check the V3/V4 settings on each call rather than caching the
        /// choice.
        /// </summary>
        public string GetAppOnlyAccessToken(string url)
        {
            return (GetCurrentAppOnlyFactory()).GetAppOnlyAccessToken(url);
        }

        public ClientContext GetAppOnlyAdminClientContext()
        {
            return (GetCurrentAppOnlyFactory()).GetAppOnlyAdminClientContext();
        }

        public string GetCurrentUserToken(string spHostUrl = null)
        {
            // Through the AAD factory, this is the Authorization header value without its "Bearer
            // " prefix.
            return (GetCurrentUserContextFactory()).GetCurrentUserToken(spHostUrl);

        }

        public string GetSpHostUrl()
        {
            return (GetCurrentUserContextFactory()).GetSpHostUrl();
        }
        public ClientContext GetAppOnlyClientContext()
        {
            return (GetCurrentAppOnlyFactory()).GetAppOnlyClientContext();
        }

        public ClientContext GetAppOnlyClientContext(string url)
        {
            return (GetCurrentAppOnlyFactory()).GetAppOnlyClientContext(url);
        }
        private string GetMeldeviaSPToken()
        {
            try
            {
                if (HttpContext.Current != null && HttpContext.Current.Handler != null)
                {
                    // Header names are matched ignoring case. The method returns null when there
                    // is no current handler, no such header, or any exception.
                    return HttpContext.Current.Request.Headers.AllKeys
                   .Where(key => key.Equals("MeldeviaSPToken", StringComparison.CurrentCultureIgnoreCase))
                   .Select(key => HttpContext.Current.Request.Headers[key])
                   .FirstOrDefault();
                }

            }
            catch { }
            return null;
        }

        private string GetSPHostUrl()
        {
            // Throws only when there is no current request with a handler. A missing query value
            // returns null, which EnsureTenantUrl then rejects with ArgumentException.
            if (HttpContext.Current != null && HttpContext.Current.Handler != null)
            {
                return HttpContext.Current.Request.QueryString["SPHostUrl"];
            }
            else
            {
                throw new Exception("SPHostUrl missing from querystring");
            }
        }

        private bool UseProvidedMeldeviaSPToken()
        {
            // Only the exact value "true" disables the provided token; otherwise it is used
            // whenever the header is non-empty.
            if (_appSettingsManager.GetAppSetting("DisableUseOfProvidedMeldeviaSPToken") == "true") return false;

            return !string.IsNullOrEmpty(GetMeldeviaSPToken());
        }

        public ClientContext GetClientContext()
        {
            if (UseProvidedMeldeviaSPToken())
            {
                // Unlike the AAD path, no ValidateToken call is made and there is no TenantSiteUrl
                // fallback; only the tenant-host check limits where the token is sent.
                return SharepointContextV4.TokenHelper.GetClientContextWithAccessToken(_sharepointContextFactoryAAD.EnsureTenantUrl(GetSPHostUrl()), GetMeldeviaSPToken());
            }
            return (GetCurrentUserContextFactory()).GetClientContext();
        }

        public ClientContext GetClientContext(string url)
        {
            if (UseProvidedMeldeviaSPToken())
            {
                // A null or empty url is not replaced here, so it fails EnsureTenantUrl, whereas
                // the AAD path falls back to SPHostUrl or TenantSiteUrl.
                return SharepointContextV4.TokenHelper.GetClientContextWithAccessToken(_sharepointContextFactoryAAD.EnsureTenantUrl(url), GetMeldeviaSPToken());
            }
            return (GetCurrentUserContextFactory()).GetClientContext(url);
        }

        public ClientContext GetClientContext(string url, ICredentials credentials)
        {
            // The AAD factory passes both of these overloads to the V3 TokenHelper unchanged.
            return (GetCurrentUserContextFactory()).GetClientContext(url, credentials);
        }
        public ClientContext GetClientContext(string url, string accesstoken)
        {
            return (GetCurrentUserContextFactory()).GetClientContext(url, accesstoken);
        }

        public ClientContext GetSearchUserClientContext(string url)
        {
            return (GetCurrentUserContextFactory()).GetSearchUserClientContext(url);
        }

        public bool ValidateToken()
        {
            // Delegates to AAD validation, which on success sets Thread.CurrentPrincipal and
            // HttpContext.User.
            return (GetCurrentUserContextFactory()).ValidateToken();
        }


        public string GetRealmFromTargetUrl(string url)
        {
            // Realm lookup follows the same V3/V4 choice as the app-only calls.
            return (GetCurrentAppOnlyFactory()).GetRealmFromTargetUrl(url);
        }

        /// <summary>
        /// Runs the AAD version, which sets the static V3 TokenHelper user agent when
        /// CustomUserAgentCSOM is non-blank.
        /// </summary>
        public void EnsureUserAgentString()
        {
            (GetCurrentUserContextFactory()).EnsureUserAgentString();
        }

        public void createUserContextToken(string token = "", string sessionId = "")
        {
            throw new NotImplementedException();
        }
    }
}
