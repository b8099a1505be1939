// Stand-in for SharePoint Online CSOM (search administration), kept in memory: whose search settings a call is about.
namespace Microsoft.SharePoint.Client.Search.Administration
{
    public enum SearchObjectLevel
    {
        SPWeb = 0,
        SPSite = 1,
        SPSiteSubscription = 2,
        Ssa = 3
    }

    public class SearchObjectOwner : ClientObject
    {
        public SearchObjectOwner(ClientRuntimeContext context, SearchObjectLevel level) : base(context, state => null)
        {
            Level = level;
        }

        public SearchObjectLevel Level { get; }

        /// <summary>The key of the owner's settings in the state: the tenant, or the context's site or web.</summary>
        internal string Key
        {
            get { return Level == SearchObjectLevel.SPSiteSubscription || Level == SearchObjectLevel.Ssa ? Level.ToString() : Context.Url.TrimEnd('/'); }
        }
    }
}
