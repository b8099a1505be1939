/*
 * Builds SharePoint CSOM contexts without session or cache state: the site URL comes from the
 * TenantSiteUrl setting, user contexts use the request's Authorization header reissued through
 * AADUtil, and app-only contexts use an Azure AD token obtained with a client certificate. That
 * certificate comes from a local .pfx file when one is configured, otherwise from Key Vault
 * through managed identity. Redirection and context-token members throw NotSupportedException, and
 * ValidateToken always reports true, because nothing here is cached to expire.
 */
using System;
using System.Linq;
using System.Net;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Web;
using Briretro.BLL.Context;
using Briretro.BLL.Factories.SharepointContextV4;
using Briretro.BLL.Managers;
using Briretro.BLL.Cache;
using Briretro.BLL.Utilities;
using Briretro.BLL.IoC;
using Microsoft.SharePoint.Client;
using PnP.Framework.Utilities;
using PnP.Framework;
using Microsoft.Identity.Client;
using Microsoft.Online.SharePoint.TenantAdministration;
using System.IO;
using Microsoft.SharePoint.Client.Search.Query;
using PnP.Framework.Provisioning.Providers.Xml;
using Briretro.BLL.Extensions;
using Microsoft.Azure.KeyVault;
using Azure.Security.KeyVault.Secrets;
using Azure.Identity;
using System.Net.Http;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Azure.Services.AppAuthentication;
using Newtonsoft.Json;

namespace Briretro.BLL.Factories
{
    public class SharepointContextFactorySaaS : SharepointContextFactoryBase, ISharepointContextFactory
    {
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly IContextData _contextData;

        public SharepointContextFactorySaaS(IAppSettingsManager appSettingsManager, IContextData contextData, ILogger logger) : base(appSettingsManager, logger)
        {
            _appSettingsManager = appSettingsManager;
            _contextData = contextData;
        }

        public bool ValidateToken()
        {
            return true;
        }

        public RedirectionStatus CheckRedirectionStatus(out Uri redirectUrl)
        {

            throw new NotSupportedException();

        }

        /// <summary>
        /// Always targets the TenantSiteUrl setting, not a query string value.
        /// </summary>
        public ClientContext GetClientContext()
        {
            return GetClientContext(GetSpHostUrl());
        }

        /// <summary>
        /// The user token is read from the request header and reissued on every call.
        /// </summary>
        public ClientContext GetClientContext(string url)
        {
            return TokenHelper.GetClientContextWithAccessToken(url, GetCurrentUserToken());
        }

        public ClientContext GetClientContext(string url, ICredentials credentials)
        {
            return TokenHelper.GetClientContextWithCredentials(url, credentials);
        }

        public ClientContext GetSearchUserClientContext(string url)
        {
            return GetSearchUserClientContext(this, url);
        }

        public ClientContext GetClientContext(string url, string accesstoken)
        {
            return TokenHelper.GetClientContextWithAccessToken(url, accesstoken);
        }

        /// <summary>
        /// Returns the userToken from request headers
        /// </summary>
        /// <param name="spHostUrl">Redundant Variable since from Request we can get the SharePoint Host Url</param>
        /// <returns></returns>
        public string GetCurrentUserToken(string spHostUrl = null)
        {
            // A missing or blank header is returned as is; only a non-blank header is passed to
            // AADUtil.ReIssueAuthToken.
            string SPOAccessToken = _contextData.GetHttpContext().Request.Headers.Get("Authorization");
            if (!string.IsNullOrWhiteSpace(SPOAccessToken))
                SPOAccessToken = AADUtil.ReIssueAuthToken(SPOAccessToken);
            return SPOAccessToken; ;
        }
        public ClientContext GetAppOnlyClientContext()
        {
            return GetAppOnlyClientContext(GetSpHostUrl());

        }
        public ClientContext GetAppOnlyClientContext(string url)
        {
            return TokenHelper.GetClientContextWithAccessToken(url, GetAppOnlyAccessToken(url));
        }
        public ClientContext GetAppOnlyAdminClientContext()
        {
            // Derives the admin site by host name, for example "mytenant.sharepoint.com" becomes
            // "mytenant-admin.sharepoint.com".
            string url = this.GetSpHostUrl().Replace(".sharepoint.com", "-admin.sharepoint.com");
            return TokenHelper.GetClientContextWithAccessToken(url, GetAppOnlyAccessToken(url));
        }

        /// <summary>
        /// Creates AppOnly accessToken for a given Url using a registered certificate.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public string GetAppOnlyAccessToken(string url)
        {
            string host = new Uri(url.Replace("sharepoint.com", "onmicrosoft.com").Replace("-admin", "")).Authority;

            string clientId = _appSettingsManager.GetAppSetting("AzureADClientID");
            string aadAuthority = $"https://login.microsoftonline.com/{host}";
            byte[] certRawData = null;

            // If cert in local folder, use it
            string certPassword = _appSettingsManager.GetAppSetting("certificatePassword");
            X509Certificate2 cert = null;
            string certPath = _appSettingsManager.GetAppSetting("appOnlyCertificatePath");
            // The setting value "azure" selects a fixed .pfx path inside the web application
            // instead of a literal file path.
            if (!string.IsNullOrEmpty(certPath) && certPath == "azure")
                certPath = HttpContext.Current.Server.MapPath("~/PartnerModules/BrasaLio.pfx");
            if (!string.IsNullOrEmpty(certPath))
            {
                using (FileStream certStream = System.IO.File.OpenRead(certPath))
                {
                    certRawData = new byte[certStream.Length];
                    certStream.Read(certRawData, 0, (int)certStream.Length);
                }
                // Loads the file with the certificatePassword setting, keeping the key exportable
                // and persisted in the machine key store.
                cert = new X509Certificate2(certRawData, certPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            }

            // If cert in secret manager and using managed identity, use it
            else
            {
                try
                {
                    string keyvaultUrl = _appSettingsManager.GetAppSetting("KeyvaultUrl");
                    // Without a file path, the KeyvaultUrl setting is required.
                    if (string.IsNullOrEmpty(keyvaultUrl))
                        throw new Exception("Create key vault in Azure and provide the url as value to key KeyvaultUrl");
                    // Trimming the trailing slash keeps a single slash before "/secrets/" in the
                    // secret URL.
                    keyvaultUrl = keyvaultUrl.TrimEnd('/');
                    // Authenticates to Key Vault with the app's managed identity and reads the
                    // secret synchronously through Result.
                    var tokenProvider = new AzureServiceTokenProvider();
                    var kv = new KeyVaultClient(new KeyVaultClient.AuthenticationCallback(tokenProvider.KeyVaultTokenCallback));
                    var b64String = kv.GetSecretAsync($"{keyvaultUrl}/secrets/BrasaLio-SaaS").Result.Value;
                    // The secret holds the certificate as Base64 text.
                    var privateKeyBytes = Convert.FromBase64String(b64String);
                    cert = new X509Certificate2(privateKeyBytes, "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                }
                catch (Exception)
                {
                }
            }

            AuthenticationContext authContext = new AuthenticationContext(aadAuthority);
            ClientAssertionCertificate clientAssertionCertificate = new ClientAssertionCertificate(clientId, cert);

            Uri host2 = new Uri(url);
            // Task.Run with GetResult blocks until the asynchronous token request completes.
            var authResult = Task.Run(() =>
            {
                return authContext.AcquireTokenAsync($"{host2.Scheme}://{host2.Host}/", clientAssertionCertificate);
            }).GetAwaiter().GetResult();
            return authResult.AccessToken;
        }

        /// <summary>
        /// Gets the value of appsetting "TenantSiteUrl", which is a required setting. The Url in this setting should be the Url for the tenant, and it should not have the "-admin" postfix. 
        /// Example of a valid value: "https://mytenant.sharepoint.com"
        /// </summary>
        /// <returns>The url</returns>
        public string GetSpHostUrl()
        {
            return _appSettingsManager.GetAppSetting("TenantSiteUrl");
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

        /// <summary>
        /// User context tokens are not created here; only the SharePoint add-in factory caches
        /// them.
        /// </summary>
        public void createUserContextToken(string token = "", string sessionId = "")
        {
            throw new NotSupportedException();
        }

        public RedirectionStatus CheckRedirectionStatus(out Uri redirectUrl, string token = "")
        {
            throw new NotSupportedException();
        }
    }
}
