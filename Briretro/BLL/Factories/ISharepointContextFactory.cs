/*
 * Contract for making SharePoint client contexts: as the current user, app-only for a site or the
 * admin site, with credentials or an explicit access token, plus helpers for the host URL, the
 * realm, token checks and the redirect needed to obtain a user token.
 */
using System;
using System.Net;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Factories
{
    public interface ISharepointContextFactory
    {
        RedirectionStatus CheckRedirectionStatus(out Uri redirectUrl);
        string GetAppOnlyAccessToken(string url);
        ClientContext GetAppOnlyAdminClientContext();
        string GetCurrentUserToken(string spHostUrl = null);
        string GetSpHostUrl();
        ClientContext GetAppOnlyClientContext();
        ClientContext GetAppOnlyClientContext(string url);
        ClientContext GetClientContext();
        ClientContext GetClientContext(string url);
        ClientContext GetClientContext(string url, ICredentials credentials);
        ClientContext GetClientContext(string url, string accesstoken);
        ClientContext GetSearchUserClientContext(string url);
        bool ValidateToken();
        string GetRealmFromTargetUrl(string url);
        void EnsureUserAgentString();
        void createUserContextToken(string token = "", string sessionId = "");
    }

    /// <summary>
    /// Result of CheckRedirectionStatus.
    /// </summary>
    public enum RedirectionStatus
    {
        Ok,
        ShouldRedirect,
        CanNotRedirect,
        RedirectWhenTenantSiteUrlIsEmpty
    }
}
