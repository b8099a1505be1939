/*
 * Checks whether a SharePoint site exists by loading its URL through an app-only client context
 * from the injected factory. A successful load means the site exists. Only a WebException with an
 * HTTP 404 protocol error maps to false; every other failure reaches the caller.
 */
using System.Net;
using Briretro.BLL.Factories;
using Microsoft.SharePoint.Client;

namespace BusinessApp.BLL.Managers
{
    public class SharePointSiteManager : ISharePointSiteManager
    {
        private readonly ISharepointContextFactory _sharepointContextFactory;

        public SharePointSiteManager(ISharepointContextFactory sharepointContextFactory)
        {
            _sharepointContextFactory = sharepointContextFactory;
        }

        public bool DoesSharePointSiteExist(string url)
        {
            try
            {
                using (var clientContext = _sharepointContextFactory.GetAppOnlyClientContext(url))
                {
                    // Loading only Url keeps the request small, and any successful reply proves
                    // the site is there.
                    clientContext.Load(clientContext.Site, s => s.Url);
                    clientContext.ExecuteQueryRetry();
                    return true;
                }
            }
            catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ex.Message.Contains("(404)"))
            {
                // The 404 is recognised from the protocol-error status together with the message
                // text.
                return false;
            }
        }
    }
}
