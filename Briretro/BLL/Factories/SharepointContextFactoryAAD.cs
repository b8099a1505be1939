/*
 * Builds SharePoint CSOM client contexts for requests that carry an Azure AD bearer token, and
 * validates that token before any user context is created. ValidateToken reads the issuer and
 * signing keys from the tenant's OpenID discovery document and checks the token's audience, issuer
 * and signature. On success it stores the claims principal on the thread and on the HTTP context.
 * The context-building methods call ValidateToken first, pass the target URL through
 * EnsureTenantUrl, then hand the bearer token, or the app-password headers, to
 * GetClientContextWithAccessToken. Settings are looked up under a prefix taken from the
 * x-meldevia-rest header, falling back to the plain setting name.
 */
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using Briretro.BLL.Factories.SharepointContextV4;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Utilities;



namespace Briretro.BLL.Factories
{
    public class SharepointContextFactoryAAD : SharepointContextFactoryBase, ISharepointContextFactory
    {
        #region spcf
        private readonly IAppSettingsManager appSettingsManager;
        private readonly Briretro.BLL.Context.IContextData contextData;
        public SharepointContextFactoryAAD(IAppSettingsManager appSettingsManager, Briretro.BLL.Context.IContextData contextData, ILogger logger) : base(appSettingsManager, logger)
        {
            this.appSettingsManager = appSettingsManager;
            this.contextData = contextData;
        }

        /// <summary>
        /// Always reports Ok with a null redirectUrl; this factory has no redirect flow.
        /// </summary>
        public RedirectionStatus CheckRedirectionStatus(out Uri redirectUrl)
        {
            redirectUrl = null;
            return RedirectionStatus.Ok;
        }

        public string GetAppOnlyAccessToken(string url)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the same context as GetClientContext, built from the request's own token rather
        /// than an app identity.
        /// </summary>
        public ClientContext GetAppOnlyAdminClientContext()
        { 
            return GetClientContext();
        }

        public string GetCurrentUserToken(string spHostUrl = null)
        {
            // Strips the "Bearer " prefix from the Authorization header and returns null when the
            // header is absent. spHostUrl is ignored, and Replace is case-sensitive, so a
            // lowercase "bearer " prefix is left in place.
            return HttpContext.Current.Request.Headers["Authorization"]?.Replace("Bearer ", "");
        }

        public string GetSpHostUrl()
        {
            string sSPHostUrl = "";
            if ((HttpContext.Current?.Request?.QueryString["SPHostUrl"] ?? null) != null)
            {
                sSPHostUrl = HttpContext.Current.Request.QueryString["SPHostUrl"];
            }
            // An empty value or the literal "undefined" in any case falls back to TenantSiteUrl;
            // for example, ?SPHostUrl=undefined yields the configured tenant site URL.
            if (string.IsNullOrEmpty(sSPHostUrl) || sSPHostUrl.ToLower() == "undefined")
            {
                sSPHostUrl = appSettingsManager.GetAppSetting("TenantSiteUrl");
            }
            return sSPHostUrl;
        }

        public ClientContext GetAppOnlyClientContext()
        {
            return GetClientContext();
        }

        public ClientContext GetAppOnlyClientContext(string url)
        {
            // ValidateToken must run first: it returns true only when the Authorization header
            // parsed with a non-empty parameter, and that is what keeps authvalue non-null below.
            if (!ValidateToken())
            {
                // sets the Thread.CurrentPrincipal if valid
                throw new TokenExpiredException();
            }
            var auth = HttpContext.Current.Request.Headers["Authorization"];
            AuthenticationHeaderValue authvalue = null;
            AuthenticationHeaderValue.TryParse(auth, out authvalue);
            // The validated bearer token itself is forwarded to SharePoint, and only when the url
            // is on a tenant host.
            return GetClientContextWithAccessToken(EnsureTenantUrl(url), authvalue.Parameter);
        }

        // The url when it is on one of the tenant's hosts (that of TenantSiteUrl, or its "-my" or "-admin" host), the only
        // hosts that the request's token or app password may be sent to
        public string EnsureTenantUrl(string url)
        {
            // The header value selects a per-app setting prefix; when the header is absent, the
            // second candidate resolves to the plain TenantSiteUrl.
            var feature = HttpContext.Current?.Request.Headers["x-meldevia-rest"];
            // The url is accepted if it matches either candidate: the plain TenantSiteUrl setting
            // or the header-prefixed one.
            foreach (var tenantSiteUrl in new[] { appSettingsManager.GetAppSetting("TenantSiteUrl"), GetAppSettingOrDefault("TenantSiteUrl", feature) })
            {
                Uri uri, tenantUri;
                // Scheme and port must match exactly. A url that does not parse as absolute,
                // including null, matches nothing and ends in the exception below.
                if (Uri.TryCreate(url, UriKind.Absolute, out uri) && Uri.TryCreate(tenantSiteUrl, UriKind.Absolute, out tenantUri) && uri.Scheme == tenantUri.Scheme && uri.Port == tenantUri.Port)
                {
                    var tenantName = tenantUri.Host.Split('.')[0];
                    if (new[] { "", "-my", "-admin" }.Any(x => uri.Host.Equals(tenantName + x + tenantUri.Host.Substring(tenantName.Length), StringComparison.OrdinalIgnoreCase)))
                    {
                        return url;
                    }
                }
            }
            throw new ArgumentException($"{url} is not a SharePoint site of the tenant");
        }

        public static ClientContext GetClientContextWithAccessToken(string targetUrl, string accessToken)
        {
            // Reads the current request's headers, so HttpContext.Current must be non-null when
            // this is called.
            var ctx = new ClientContext(targetUrl);
            // This branch needs both app-password headers; accessToken is not used in it.
            if (HttpContext.Current.Request.Headers.AllKeys.Contains("x-meldevia-rest-username") &&
                HttpContext.Current.Request.Headers.AllKeys.Contains("x-meldevia-rest-password")
                )
            {
                //use app password
                try
                {
                    // Any failure in this block is swallowed, and the context is still returned
                    // without credentials.
                    SecureString passWord = new SecureString();
                    string sUsername = HttpContext.Current.Request.Headers["x-meldevia-rest-username"];
                    // Copies the header password into a SecureString one character at a time,
                    // because SharePointOnlineCredentials takes a SecureString.
                    Array.ForEach(HttpContext.Current.Request.Headers["x-meldevia-rest-password"].ToCharArray(), passWord.AppendChar);
                    ctx.Credentials = new SharePointOnlineCredentials(sUsername, passWord);
                    // The user agent is read from TokenHelper.UserAgentString on each request, so
                    // a later EnsureUserAgentString call still applies to this context.
                    ctx.ExecutingWebRequest += delegate (object oSender, WebRequestEventArgs webRequestEventArgs)
                    {
                        var useragent = Briretro.BLL.Factories.SharepointContextV3.TokenHelper.UserAgentString;
                        webRequestEventArgs.WebRequestExecutor.WebRequest.UserAgent = useragent;
                    };
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // Token branch: authentication comes only from the Bearer header added to each
                // request, and form digest handling is turned off.
                ctx.AuthenticationMode = ClientAuthenticationMode.Default;
                ctx.FormDigestHandlingEnabled = false;
                ctx.ExecutingWebRequest += delegate (object oSender, WebRequestEventArgs webRequestEventArgs)
                {
                    webRequestEventArgs.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accessToken;
                    var useragent = Briretro.BLL.Factories.SharepointContextV3.TokenHelper.UserAgentString;
                    webRequestEventArgs.WebRequestExecutor.WebRequest.UserAgent = useragent;
                };
            }

            return ctx;
        }

        private ClientContext GetClientContextWithUrl(string url)
        {
            if (!ValidateToken())
            {
                // sets the Thread.CurrentPrincipal if valid
                throw new TokenExpiredException();
            }
            HttpContext context = HttpContext.Current;
            
            // A MeldeviaSPToken header takes precedence and is wrapped as "Bearer <value>" so the
            // parse below yields it as the parameter. ValidateToken above checked only the
            // Authorization header.
            var auth = context.Request.Headers.AllKeys.Contains("MeldeviaSPToken") ? "Bearer " + context.Request.Headers["MeldeviaSPToken"] : context.Request.Headers["Authorization"];
            AuthenticationHeaderValue authvalue = null;
            AuthenticationHeaderValue.TryParse(auth, out authvalue);
            
            return GetClientContextWithAccessToken(EnsureTenantUrl(url), authvalue.Parameter);
        }

        public ClientContext GetClientContext()
        {

            string TargetUrl;
            HttpContext context = HttpContext.Current;

            // SPHostUrl is used when the key exists and is not "undefined". A key that is present
            // but empty is kept, and EnsureTenantUrl then rejects it.
            if (context.Request.QueryString.AllKeys.Contains("SPHostUrl") && !context.Request.QueryString["SPHostUrl"].Equals("undefined", StringComparison.CurrentCultureIgnoreCase))
            {

                TargetUrl = context.Request.QueryString["SPHostUrl"];
            }
            else
            {
                TargetUrl = appSettingsManager.GetAppSetting("TenantSiteUrl");
            }

            return GetClientContextWithUrl(TargetUrl);
        }

        public ClientContext GetClientContext(string url)
        {
            // A null or empty url falls back to the SPHostUrl or TenantSiteUrl choice made in the
            // parameterless overload.
            if (string.IsNullOrEmpty(url))
            {
                return GetClientContext();
            }
            return GetClientContextWithUrl(url);
        }

        public ClientContext GetClientContext(string url, ICredentials credentials)
        {
            // Both of these overloads go straight to the V3 TokenHelper, without ValidateToken or
            // the tenant host check.
            return Briretro.BLL.Factories.SharepointContextV3.TokenHelper.GetClientContextWithCredentials(url, credentials);
        }
        public ClientContext GetClientContext(string url, string accesstoken)
        {
            return Briretro.BLL.Factories.SharepointContextV3.TokenHelper.GetClientContextWithAccessToken(url, accesstoken);
        }

        public ClientContext GetSearchUserClientContext(string url)
        {
            // Passes this factory to the base-class helper of the same name.
            return GetSearchUserClientContext(this, url);
        }


        /// <summary>
        /// Returns false on every handled failure: a missing or unparsable header, a failed
        /// metadata fetch, or an unreadable or invalid token.
        /// </summary>
        public bool ValidateToken()
        {
            // If reading the header fails, Feature stays empty and the settings lookups below use
            // prefix "-" before falling back to the plain names.
            string Feature = "";
            try
            {
                Feature = HttpContext.Current.Request.Headers["x-meldevia-rest"];
            }
            catch { }
            string issuerName = string.Empty;
            List<SecurityKey> issuerSigningKeys = null;
            DateTime lastMetadataRefreshTime = DateTime.MinValue;
            string AADInstance = GetAppSettingOrDefault("AADInstance", Feature, "https://login.microsoftonline.com/{0}");
            string AzureTenantName = GetAppSettingOrDefault("AzureTenantname", Feature);
            string ClientUrl = GetAppSettingOrDefault("TenantSiteUrl", Feature);
            string Authority = string.Format(CultureInfo.InvariantCulture, AADInstance, AzureTenantName);
            string MetadataAddress = string.Format("{0}/.well-known/openid-configuration", Authority);

            var auth = HttpContext.Current.Request.Headers["Authorization"];
            AuthenticationHeaderValue authvalue = null;
            if ((!AuthenticationHeaderValue.TryParse(auth, out authvalue) || string.IsNullOrEmpty(authvalue.Parameter)))
            {
                return false;
            }

            //Refresh the discovery document periodically.
            try
            {
                // With the values just set above, this condition holds, so the discovery document
                // is fetched on each call. .Result blocks the request thread until it arrives.
                if ((DateTime.UtcNow.Subtract(lastMetadataRefreshTime).TotalHours > 24) || (string.IsNullOrEmpty(issuerName)) || issuerSigningKeys == null)
                {
                    var configurationManger = new ConfigurationManager<OpenIdConnectConfiguration>(MetadataAddress, new OpenIdConnectConfigurationRetriever());
                    var configuration = configurationManger.GetConfigurationAsync().Result;
                    issuerName = configuration.Issuer;
                    issuerSigningKeys = configuration.SigningKeys.ToList();
                    lastMetadataRefreshTime = DateTime.UtcNow;
                }
            }
            catch (Exception)
            {
                return false;
            }

            // If ClientUrl does not parse, clientUri stays null and the scheme/host audiences
            // below become the string ":///" and "://".
            Uri clientUri;
            Uri.TryCreate(ClientUrl, UriKind.Absolute, out clientUri);
            // A token passes only if its aud matches one of these entries, its iss matches one of
            // the two issuers, and it is signed by a discovery key. The handler's default lifetime
            // checks also apply.
            var tokenValidationParameters = new TokenValidationParameters()
            {
                ValidAudiences =
                    new[] {
                        ClientUrl,
                        clientUri?.Scheme + "://" + clientUri?.Host + "/",
                        clientUri?.Scheme + "://" + clientUri?.Host,
                        "<rest-app-client-id>", //(Briretro-rest app apikey)

                        appSettingsManager.GetAppSetting("AzureADClientID"),
                        Utilities.Utilities.GetTenantID(AzureTenantName) ?? "",
                        "00000003-0000-0ff1-ce00-000000000000", //SPO Online
                        "00000003-0000-0ff1-ce00-000000000000" +"/" + (clientUri?.Host ?? ClientUrl) + "@"+ Utilities.Utilities.GetTenantID(AzureTenantName), //SPO Online with hostname
                    },
                ValidIssuers =
                    new[] { issuerName, "00000001-0000-0000-c000-000000000000" + "@" + Utilities.Utilities.GetTenantID(AzureTenantName) },
                IssuerSigningKeys = issuerSigningKeys
            };
            try
            {
                SecurityToken validatedToken = new JwtSecurityToken();
                string token = authvalue.Parameter;

                // ReadJwtToken parses without validating; a malformed token throws here and is
                // caught below as false.
                JwtSecurityToken jst = new JwtSecurityTokenHandler().ReadJwtToken(token);

                // The switch is read from an AppSettingsManager resolved through IoC, not from the
                // injected field. The value "true" in any case validates the raw token unchanged.
                var DisableCustomTokenValidation = IoC.Ioc.Resolve<AppSettingsManager>().GetAppSetting("DisableCustomTokenValidation");
                if (!string.IsNullOrEmpty(DisableCustomTokenValidation) && DisableCustomTokenValidation.Equals("true", StringComparison.CurrentCultureIgnoreCase))
                {
                    var validatedTokenClaims = new JwtSecurityTokenHandler().ValidateToken(authvalue.Parameter, tokenValidationParameters, out validatedToken);
                    Thread.CurrentPrincipal = validatedTokenClaims;
                    if (HttpContext.Current != null)
                    {
                        HttpContext.Current.User = validatedTokenClaims;
                    }
                }
                else
                {
                    // Otherwise the token is split into its three parts, so the header can be
                    // rebuilt while the body and signature stay as received.
                    string[] parts = token.Split('.');
                    string header = parts[0];
                    string body = parts[1];
                    string signature = parts[2];

                    // When the header carries a nonce, it is replaced by the base64url SHA-256 of
                    // its string value and the header is re-serialized. The original signature is
                    // then checked against this rebuilt header.
                    if (jst.Header.TryGetValue("nonce", out object nonce))
                    {
                        var value = nonce.ToString();
                        // Create a SHA256   
                        using (SHA256 sha256Hash = SHA256.Create())
                        {
                            var newValue = Microsoft.IdentityModel.Tokens.Base64UrlEncoder.Encode(sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(value)));

                            jst.Header.Remove("nonce");
                            jst.Header.Add("nonce", newValue);

                            var jstToken = new JwtSecurityTokenHandler();
                            var jsonHead = jstToken.WriteToken(jst);
                            header = jsonHead.Split('.')[0];
                            token = $"{header}.{body}.{signature}";

                        }
                    }
                    var validatedTokenClaims = new JwtSecurityTokenHandler().ValidateToken(token, tokenValidationParameters, out validatedToken);
                    Thread.CurrentPrincipal = validatedTokenClaims;
                    if (HttpContext.Current != null)
                    {
                        HttpContext.Current.User = validatedTokenClaims;
                    }
                }

                return true;
            }
            catch (SecurityTokenValidationException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Looks up "&lt;prefix&gt;-&lt;setting&gt;" first, then the plain setting, then
        /// sDefaultValue, swallowing lookup exceptions. Example: prefix "abc" and setting
        /// "AzureTenantname" tries "abc-AzureTenantname" first; a null prefix gives
        /// "-AzureTenantname".
        /// </summary>
        private string GetAppSettingOrDefault(string sSetting, string sMeldeviaRestAppID, string sDefaultValue = "")
        {
            string sValue = "";

            try
            {
                sValue = appSettingsManager.GetAppSetting(sMeldeviaRestAppID + "-" + sSetting);
            }
            catch { }

            try
            {
                if (string.IsNullOrEmpty(sValue))
                {
                    sValue = appSettingsManager.GetAppSetting(sSetting);
                }
            }
            catch { }

            if (!string.IsNullOrEmpty(sValue))
            {
                return sValue;
            }
            else
            {
                return sDefaultValue;
            }
        }


        public string GetRealmFromTargetUrl(string url)
        {
            // new Uri throws UriFormatException on a relative or malformed url.
            return Briretro.BLL.Factories.SharepointContextV3.TokenHelper.GetRealmFromTargetUrl(new Uri(url), true);
        }

        public void EnsureUserAgentString()
        {
            // Only a non-blank setting replaces the static user agent, which is shared
            // process-wide and read on every request by contexts from
            // GetClientContextWithAccessToken.
            var useragent = appSettingsManager.GetAppSetting("CustomUserAgentCSOM");
            if (!string.IsNullOrWhiteSpace(useragent))
            {
                Briretro.BLL.Factories.SharepointContextV3.TokenHelper.UserAgentString = useragent;
            }
        }

        public void createUserContextToken(string token = "", string sessionId = "")
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
