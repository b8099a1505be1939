/*
 * Builds CSOM client contexts that authenticate either with a bearer access token or with given
 * credentials, stamping every outgoing request with the shared user agent string. It also gives
 * the realm and the appredirect URL from app settings, resolved through the static container.
 */
using System;
using System.Net;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Factories.SharepointContextV4
{
    /// <summary>
    /// Client contexts that send an access token or credentials to SharePoint, and the add-in redirect URLs.
    /// </summary>
    public static class TokenHelper
    {
        /// <summary>
        /// Read by the request handlers at send time, so a change applies even to contexts made
        /// earlier.
        /// </summary>
        public static string UserAgentString { get; set; } = "Meldevia";

        public static ClientContext GetClientContextWithAccessToken(string targetUrl, string accessToken)
        {
            // Default authentication mode, with the bearer header added by hand in the handler
            // below.
            var clientContext = new ClientContext(targetUrl)
            {
                AuthenticationMode = ClientAuthenticationMode.Default,
                FormDigestHandlingEnabled = false
            };
            clientContext.ExecutingWebRequest += delegate (object sender, WebRequestEventArgs e)
            {
                // The token is captured once, so the context sends the same value on every
                // request, including after it has expired.
                e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accessToken;
                e.WebRequestExecutor.WebRequest.UserAgent = UserAgentString;
            };
            return clientContext;
        }

        public static ClientContext GetClientContextWithCredentials(string targetUrl, ICredentials credentials)
        {
            var clientContext = new ClientContext(targetUrl) { Credentials = credentials };
            clientContext.ExecutingWebRequest += delegate (object sender, WebRequestEventArgs e)
            {
                e.WebRequestExecutor.WebRequest.UserAgent = UserAgentString;
            };
            return clientContext;
        }

        /// <summary>
        /// The realm of a SharePoint Online site is its tenant: the app setting "tenantId".
        /// </summary>
        public static string GetRealmFromTargetUrl(Uri targetApplicationUri)
        {
            // Needs Ioc.Container to be set; the URI argument is not used.
            return Ioc.Resolve<IAppSettingsManager>().GetAppSetting("tenantId");
        }

        public static string GetAppContextTokenRequestUrl(string contextUrl, string redirectUri)
        {
            // contextUrl ends with exactly one slash, e.g. ".../sites/a" and ".../sites/a/" both
            // become ".../sites/a/_layouts/15/appredirect.aspx?client_id=..."; redirectUri is
            // inserted as given, not URL-encoded.
            return string.Format("{0}_layouts/15/appredirect.aspx?client_id={1}&redirect_uri={2}", contextUrl.TrimEnd('/') + "/", Ioc.Resolve<IAppSettingsManager>().ClientId, redirectUri);
        }
    }
}
