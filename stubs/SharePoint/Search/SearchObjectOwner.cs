// Stand-in for SharePoint Online CSOM (search administration), kept in memory: the owner of search configuration,
// a web (SPWeb: the context's web) or the tenant (SPSiteSubscription: only over the tenant admin site, by an app or
// a tenant admin).
using System;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.Search.Administration
{
    public class SearchObjectOwner : ClientObject
    {
        public SearchObjectOwner(ClientRuntimeContext context, SearchObjectLevel level) : base(context, state => state)
        {
            Level = level;
        }

        public SearchObjectLevel Level { get; }

        /// <summary>Reads or writes the owner's search configuration XML (null: none imported).</summary>
        internal string Configuration(SharePointState state, Func<string, string> change)
        {
            if (Level == SearchObjectLevel.SPSiteSubscription)
            {
                SiteData site = state.FindSite(Context.Url);
                if (site == null || new Uri(site.Url).Host.IndexOf("-admin.", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    throw new ServerException("Current site is not a tenant administration site.", "Microsoft.SharePoint.SPException");
                }
                if (Context.Caller == null || (!Context.Caller.IsApp && state.FindUser(Context.Caller.LoginName)?.IsTenantAdmin != true))
                {
                    throw new ServerUnauthorizedAccessException();
                }
                return state.SearchConfiguration = change(state.SearchConfiguration);
            }
            if (Level != SearchObjectLevel.SPWeb)
            {
                throw new ServerException("Search object level " + Level + " is not supported.", "System.ArgumentException");
            }
            WebData web = state.FindWeb(Context.Url);
            return web.SearchConfiguration = change(web.SearchConfiguration);
        }
    }

    public enum SearchObjectLevel
    {
        SPWeb = 0,
        SPSite = 1,
        SPSiteSubscription = 2,
        Ssa = 3
    }
}
