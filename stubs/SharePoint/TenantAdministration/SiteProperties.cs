// Stand-in for SharePoint Online CSOM (tenant administration), kept in memory: a site collection's properties as
// the tenant admin API gives them. Setting a property changes the client object only; Update saves it (at ExecuteQuery).
using System;
using Microsoft.SharePoint.Client;
using Stubs.SharePoint;

namespace Microsoft.Online.SharePoint.TenantAdministration
{
    public class SiteProperties : ClientObject
    {
        private SharingCapabilities? _sharingCapability;

        internal SiteProperties(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public SharingCapabilities SharingCapability
        {
            get { return _sharingCapability ?? Get((SiteData s) => s.SharingCapability); }
            set { _sharingCapability = value; }
        }

        public SpoOperation Update()
        {
            SharingCapabilities? sharingCapability = _sharingCapability;
            SpoOperation operation = new SpoOperation(Context);
            Context.Enqueue(state =>
            {
                SiteData site = Require<SiteData>(state);
                site.SharingCapability = sharingCapability ?? site.SharingCapability;
                state.Changed = true;
                operation.Complete(site.Url);
            });
            return operation;
        }
    }
}
