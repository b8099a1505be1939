/*
 * Thin V3 facade that forwards each call to the V4 TokenHelper, so both share one user agent
 * string and the same way of building contexts.
 */
using System;
using System.Net;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Factories.SharepointContextV3
{
    /// <summary>
    /// The add-in token helper of the V3 factories; the contexts are made as in SharepointContextV4.TokenHelper.
    /// </summary>
    public static class TokenHelper
    {
        public static string UserAgentString
        {
            get { return SharepointContextV4.TokenHelper.UserAgentString; }
            set { SharepointContextV4.TokenHelper.UserAgentString = value; }
        }

        public static ClientContext GetClientContextWithAccessToken(string targetUrl, string accessToken)
        {
            return SharepointContextV4.TokenHelper.GetClientContextWithAccessToken(targetUrl, accessToken);
        }

        public static ClientContext GetClientContextWithCredentials(string targetUrl, ICredentials credentials)
        {
            return SharepointContextV4.TokenHelper.GetClientContextWithCredentials(targetUrl, credentials);
        }

        public static string GetRealmFromTargetUrl(Uri targetApplicationUri, bool useCache)
        {
            // useCache is not passed on, and the V4 helper reads only the tenantId setting, so the
            // URI does not affect the result.
            return SharepointContextV4.TokenHelper.GetRealmFromTargetUrl(targetApplicationUri);
        }
    }
}
