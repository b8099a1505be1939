/*
 * Builds app-only SharePoint contexts for a high-trust add-in. It signs its own JWT access token
 * with a certificate named in the app settings, and the V3 TokenHelper attaches that token as a
 * bearer header to each request. The realm comes from TokenHelper, and the host URL from the
 * request's SPHostUrl query value or the TenantSiteUrl setting. Members that need a user's token
 * throw NotSupportedException; only the credential and explicit-token overloads of
 * GetClientContext build contexts from caller input.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Briretro.BLL.Factories.SharepointContextV3;
using Briretro.BLL.Managers;
using Microsoft.IdentityModel.Tokens;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Factories
{
    /// <summary>
    /// The high-trust add-in factory: app-only contexts with access tokens that this application signs with the certificate
    /// at the app setting "ClientSigningCertificatePath" (password "ClientSigningCertificatePassword"); a relative path is
    /// relative to the application's folder. User contexts come from the other factories.
    /// </summary>
    public class SharepointContextFactorySPAppV3 : SharepointContextFactoryBase, ISharepointContextFactory
    {
        /// <summary>
        /// Used as the first part of the token audience, followed by the site's authority and the
        /// realm.
        /// </summary>
        private const string SharePointPrincipal = "00000003-0000-0ff1-ce00-000000000000";
        private const string UserContextsNotSupported = "The high-trust factory makes app-only contexts only";
        private readonly IAppSettingsManager _appSettingsManager;

        public SharepointContextFactorySPAppV3(IAppSettingsManager appSettingsManager, ILogger logger) : base(appSettingsManager, logger)
        {
            _appSettingsManager = appSettingsManager;
        }

        public string GetAppOnlyAccessToken(string url)
        {
            var realm = GetRealmFromTargetUrl(url);
            // Path.Combine returns the setting unchanged when it is already an absolute path, so
            // both absolute and relative settings work.
            var certificatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _appSettingsManager.GetAppSetting("ClientSigningCertificatePath"));
            // The certificate must contain its private key, since X509SigningCredentials signs the
            // token with it.
            var certificate = new X509Certificate2(certificatePath, _appSettingsManager.GetAppSetting("ClientSigningCertificatePassword"));
            // Issuer is clientId@realm and audience is principal/authority@realm, where the
            // authority is the URL's host plus its port when that is not the default; the token is
            // valid from now for 12 hours.
            var token = new JwtSecurityToken(
                _appSettingsManager.ClientId + "@" + realm,
                SharePointPrincipal + "/" + new Uri(url).Authority + "@" + realm,
                new[] { new Claim("appid", _appSettingsManager.ClientId), new Claim("tid", realm) },
                DateTime.UtcNow,
                DateTime.UtcNow.AddHours(12),
                new X509SigningCredentials(certificate));
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        public ClientContext GetAppOnlyClientContext(string url)
        {
            return TokenHelper.GetClientContextWithAccessToken(url, GetAppOnlyAccessToken(url));
        }

        public ClientContext GetAppOnlyClientContext()
        {
            return GetAppOnlyClientContext(GetSpHostUrl());
        }

        public ClientContext GetAppOnlyAdminClientContext()
        {
            return GetAppOnlyClientContext(_appSettingsManager.GetAppSetting("AdminSiteUrl"));
        }

        public string GetSpHostUrl()
        {
            // Outside a web request HttpContext.Current is null, so the null-conditional falls
            // through to the tenant site setting.
            var spHostUrl = HttpContext.Current?.Request.QueryString["SPHostUrl"];
            // The text "undefined" counts as missing, just like null or empty.
            return string.IsNullOrEmpty(spHostUrl) || spHostUrl == "undefined" ? _appSettingsManager.GetAppSetting("TenantSiteUrl") : spHostUrl;
        }

        public string GetRealmFromTargetUrl(string url)
        {
            // The realm is the "tenantId" app setting whatever the URL, through the V3 and then
            // the V4 TokenHelper.
            return TokenHelper.GetRealmFromTargetUrl(new Uri(url), true);
        }

        public void EnsureUserAgentString()
        {
            // A blank or missing setting leaves the shared UserAgentString as it was; a set value
            // applies to every later request of any context, since the handlers read the static
            // value when each request runs.
            var useragent = _appSettingsManager.GetAppSetting("CustomUserAgentCSOM");
            if (!string.IsNullOrWhiteSpace(useragent))
            {
                TokenHelper.UserAgentString = useragent;
            }
        }

        /// <summary>
        /// This and the other user-token members below throw NotSupportedException; callers must
        /// use a factory that supports user contexts for them.
        /// </summary>
        public RedirectionStatus CheckRedirectionStatus(out Uri redirectUrl)
        {
            throw new NotSupportedException(UserContextsNotSupported);
        }

        public string GetCurrentUserToken(string spHostUrl = null)
        {
            throw new NotSupportedException(UserContextsNotSupported);
        }

        public ClientContext GetClientContext()
        {
            throw new NotSupportedException(UserContextsNotSupported);
        }

        public ClientContext GetClientContext(string url)
        {
            throw new NotSupportedException(UserContextsNotSupported);
        }

        public ClientContext GetClientContext(string url, ICredentials credentials)
        {
            // Credentials need no certificate: the context authenticates with the given
            // credentials.
            return TokenHelper.GetClientContextWithCredentials(url, credentials);
        }

        public ClientContext GetClientContext(string url, string accesstoken)
        {
            // Sends the caller's token as it is; nothing here checks it or its expiry.
            return TokenHelper.GetClientContextWithAccessToken(url, accesstoken);
        }

        public ClientContext GetSearchUserClientContext(string url)
        {
            throw new NotSupportedException(UserContextsNotSupported);
        }

        public bool ValidateToken()
        {
            throw new NotSupportedException(UserContextsNotSupported);
        }

        public void createUserContextToken(string token = "", string sessionId = "")
        {
            throw new NotSupportedException(UserContextsNotSupported);
        }
    }
}
