using System;
using System.IdentityModel.Tokens.Jwt;
using System.Web;

namespace Briretro.BLL.Cache
{
    /// <summary>
    /// A SharePoint add-in context that can be kept in the cache: the context token of the user and when it expires.
    /// </summary>
    [Serializable]
    public class SharePointAcsSerializableContext
    {
        public string _contextToken;
        public DateTime? _contextTokenValidTo;
        /// <summary>
        /// Starts out holding the context token itself and that token's expiry.
        /// </summary>
        public Tuple<string, DateTime> userAccessTokenForSPHost;

        /// <summary>
        /// Returns null when SPHostUrl is missing, is not absolute, or is not http or https.
        /// </summary>
        public static Uri GetSPHostUrl(HttpRequestBase httpRequest)
        {
            Uri spHostUrl;
            if (Uri.TryCreate(httpRequest.QueryString["SPHostUrl"], UriKind.Absolute, out spHostUrl)
                && (spHostUrl.Scheme == Uri.UriSchemeHttp || spHostUrl.Scheme == Uri.UriSchemeHttps))
            {
                return spHostUrl;
            }
            return null;
        }
    }

    public static class SharePointAcsSerializableContextProvider
    {
        /// <summary>
        /// Makes the context from the given token, else from the context token that SharePoint posted (SPAppToken), or null when there is none.
        /// </summary>
        public static SharePointAcsSerializableContext CreateSharePointContext(HttpRequestBase httpRequest, string token)
        {
            // A non-empty token argument wins. The request indexer looks for SPAppToken in the
            // query string, form, cookies and server variables.
            var contextToken = string.IsNullOrEmpty(token) ? httpRequest["SPAppToken"] : token;
            if (string.IsNullOrEmpty(contextToken))
            {
                return null;
            }
            // ReadJwtToken only parses the token and validates nothing; a string that is not a JWT
            // throws. ValidTo is in UTC.
            var validTo = new JwtSecurityTokenHandler().ReadJwtToken(contextToken).ValidTo;
            return new SharePointAcsSerializableContext
            {
                _contextToken = contextToken,
                _contextTokenValidTo = validTo,
                userAccessTokenForSPHost = Tuple.Create(contextToken, validTo)
            };
        }
    }
}
