// Stand-in for PnP (PnP.Framework's Site.IsNoScriptSite), kept in memory over the CSOM stand-in.
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public static class NoScriptSiteExtensions
    {
        /// <summary>Whether custom scripts are blocked on the site (the state's "denyAddAndCustomizePages" of the site).</summary>
        public static bool IsNoScriptSite(this Site site)
        {
            return site.Get((SiteData s) => s.DenyAddAndCustomizePages);
        }
    }
}
