// Stand-in for PnP (PnP.Framework.AuthenticationManager), kept in memory: makes ClientContexts that sign in as an
// app (a token of its own making for the client id and tenant), with a given access token, or with user credentials.
using System;
using System.Linq;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Stubs.SharePoint;

namespace PnP.Framework
{
    public class AuthenticationManager : IDisposable
    {
        private readonly string _clientId;
        private readonly string _tenantId;
        private readonly SecureString _accessToken;
        private readonly string _userName;
        private readonly SecureString _password;

        /// <summary>App-only sign-in of the client id in the tenant (a GUID or one of the tenant's domains).</summary>
        public AuthenticationManager(string clientId, X509Certificate2 certificate, string tenantId)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                throw new ArgumentNullException(nameof(clientId));
            }
            _clientId = clientId;
            _tenantId = tenantId;
        }

        private AuthenticationManager(SecureString accessToken, string userName, SecureString password)
        {
            _accessToken = accessToken;
            _userName = userName;
            _password = password;
        }

        public static AuthenticationManager CreateWithAccessToken(SecureString accessToken)
        {
            return new AuthenticationManager(accessToken ?? throw new ArgumentNullException(nameof(accessToken)), null, null);
        }

        public static AuthenticationManager CreateWithCredentials(string username, SecureString password)
        {
            return new AuthenticationManager(null, username, password);
        }

        public ClientContext GetContext(string siteUrl)
        {
            ClientContext context = new ClientContext(siteUrl);
            if (_userName != null)
            {
                context.Credentials = new SharePointOnlineCredentials(_userName, _password);
                return context;
            }
            string token = _accessToken != null ? Jwt.Plain(_accessToken) : null;
            context.ExecutingWebRequest += (sender, e) =>
            {
                e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + (token ?? AppToken(siteUrl));
            };
            return context;
        }

        public void Dispose()
        {
        }

        /// <summary>An app-only token for the site's host, valid for an hour.</summary>
        private string AppToken(string siteUrl)
        {
            Uri site = new Uri(siteUrl);
            string tenantId = TenantGuid();
            long now = Jwt.Now();
            return Jwt.Write(new JObject
            {
                ["aud"] = site.Scheme + "://" + site.Authority,
                ["iss"] = "https://sts.windows.net/" + tenantId + "/",
                ["iat"] = now,
                ["nbf"] = now,
                ["exp"] = now + 3600,
                ["appid"] = _clientId,
                ["idtyp"] = "app",
                ["roles"] = new JArray("Sites.FullControl.All"),
                ["tid"] = tenantId
            });
        }

        /// <summary>The tenant id as given when it is a GUID, else the id of the tenant that has that domain.</summary>
        private string TenantGuid()
        {
            Guid id;
            if (Guid.TryParse(_tenantId, out id))
            {
                return id.ToString();
            }
            lock (SharePointStore.Lock)
            {
                SharePointState state = SharePointStore.Open();
                bool known = state.Domains.Any(d => string.Equals(d, _tenantId, StringComparison.OrdinalIgnoreCase));
                return known ? state.TenantId.ToString() : _tenantId;
            }
        }
    }
}
