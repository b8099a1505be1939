// Stand-in for SharePoint Online CSOM (publishing), kept in memory: a web as a publishing web.
using System;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.Publishing
{
    /// <summary>
    /// Apart from GetPublishingWeb, this stub has none of the library's PublishingWeb members, such
    /// as Web or AddPublishingPage.
    /// </summary>
    public class PublishingWeb : ClientObject
    {
        internal PublishingWeb(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public static PublishingWeb GetPublishingWeb(ClientRuntimeContext context, Web web)
        {
            return new PublishingWeb(context, web.Resolver);
        }
    }
}
