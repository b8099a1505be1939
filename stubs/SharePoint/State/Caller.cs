// Stand-in for SharePoint Online (CSOM), kept in memory: who a request runs as, decided from the request's
// Authorization header (a bearer JWT, read without a signature check) or from SharePointOnlineCredentials.
using System;
using System.Net;
using System.Security;
using System.Text;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.SharePoint
{
    internal sealed class Caller
    {
        public string LoginName { get; private set; }
        public bool IsApp { get; private set; }
        /// <summary>The bearer token the request carried (null when it used credentials).</summary>
        public string BearerToken { get; private set; }

        /// <summary>
        /// Decides the caller of a request: a bearer token that has not expired and whose "tid" is the tenant's id
        /// acts as its "upn"/"unique_name" user, or as the app "appid" when it names no user; else
        /// SharePointOnlineCredentials act as their user. Anything else is refused with a 401 WebException.
        /// </summary>
        public static Caller Decide(SharePointState state, string authorization, ICredentials credentials)
        {
            if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                string token = authorization.Substring("Bearer ".Length).Trim();
                JObject claims = Jwt.ReadPayload(token);
                if (claims == null || Jwt.Seconds(claims["exp"]) <= Jwt.Now() || Jwt.Seconds(claims["nbf"]) > Jwt.Now() + 300)
                {
                    throw Unauthorized();
                }
                Guid tenantId;
                if (!Guid.TryParse((string)claims["tid"], out tenantId) || tenantId != state.TenantId)
                {
                    throw Unauthorized();
                }
                string upn = (string)claims["upn"] ?? (string)claims["unique_name"];
                if (!string.IsNullOrEmpty(upn))
                {
                    TenantUserData user = state.FindUser(upn);
                    if (user == null)
                    {
                        throw Unauthorized();
                    }
                    return new Caller { LoginName = user.LoginName, BearerToken = token };
                }
                string appId = (string)claims["appid"] ?? (string)claims["azp"];
                if (!string.IsNullOrEmpty(appId))
                {
                    return new Caller
                    {
                        LoginName = SharePointState.AppLoginPrefix + appId + "@" + state.TenantId,
                        IsApp = true,
                        BearerToken = token
                    };
                }
                throw Unauthorized();
            }
            SharePointOnlineCredentials online = credentials as SharePointOnlineCredentials;
            if (online != null && online.Password.Length > 0)
            {
                TenantUserData user = state.FindUser(online.UserName);
                if (user != null)
                {
                    return new Caller { LoginName = user.LoginName };
                }
            }
            throw Unauthorized();
        }

        public static WebException Unauthorized()
        {
            return new WebException("The remote server returned an error: (401) Unauthorized.", null, WebExceptionStatus.ProtocolError, null);
        }

        public static WebException NotFound()
        {
            return new WebException("The remote server returned an error: (404) Not Found.", null, WebExceptionStatus.ProtocolError, null);
        }
    }

    /// <summary>Unsigned JSON web tokens: reads a token's payload, makes app tokens for the PnP stand-in.</summary>
    internal static class Jwt
    {
        public static JObject ReadPayload(string token)
        {
            string[] parts = (token ?? "").Split('.');
            if (parts.Length < 2)
            {
                return null;
            }
            try
            {
                return JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>An unsigned token ("alg": "none") with the given claims.</summary>
        public static string Write(JObject claims)
        {
            string header = ToBase64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}"));
            string payload = ToBase64Url(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None)));
            return header + "." + payload + ".";
        }

        public static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>A NumericDate claim in seconds; 0 when absent or not a number.</summary>
        public static long Seconds(JToken claim)
        {
            if (claim == null)
            {
                return 0;
            }
            double seconds;
            return double.TryParse(claim.ToString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out seconds) ? (long)seconds : 0;
        }

        private static byte[] FromBase64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }

        private static string ToBase64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static string Plain(SecureString secure)
        {
            return secure == null ? null : new NetworkCredential("", secure).Password;
        }
    }
}
