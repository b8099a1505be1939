/*
 * Gives code in this namespace ExecuteQueryRetry on a ClientContext by forwarding to the
 * SharePoint client library's extension.
 */
using Microsoft.SharePoint.Client;

namespace SiteRepositoryManager.BLL
{
    public static class ClientContextExtensions
    {
        public static void ExecuteQueryRetry(this ClientContext clientContext)
        {
            Microsoft.SharePoint.Client.ClientContextExtensions.ExecuteQueryRetry(clientContext);
        }
    }
}
