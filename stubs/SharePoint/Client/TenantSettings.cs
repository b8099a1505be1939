// Stand-in for SharePoint Online CSOM, kept in memory: the tenant's settings, i.e. the url of the tenant app catalog
// (the site collection whose root web was made from the template APPCATALOG#0; null when there is none).
using System;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class TenantSettings : ClientObject
    {
        internal TenantSettings(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public static TenantSettings GetCurrent(ClientRuntimeContext context)
        {
            return new TenantSettings(context, state => state);
        }

        public string CorporateCatalogUrl
        {
            get { return Get((SharePointState s) => AppCatalog(s)?.Url); }
        }

        internal static SiteData AppCatalog(SharePointState state)
        {
            return state.Sites.FirstOrDefault(s => string.Equals(s.RootWeb?.Template, "APPCATALOG#0", StringComparison.OrdinalIgnoreCase));
        }
    }
}
