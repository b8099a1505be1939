// Stand-in for SharePoint Online CSOM, kept in memory: what a web tells of another (its parent).
using System;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class WebInformation : ClientObject
    {
        internal WebInformation(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public Guid Id
        {
            get { return Get((WebData w) => w.Id); }
        }

        public string ServerRelativeUrl
        {
            get { return Get((WebData w) => w.ServerRelativeUrl); }
        }
    }
}
