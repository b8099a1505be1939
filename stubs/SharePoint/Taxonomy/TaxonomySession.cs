// Stand-in for SharePoint Online CSOM (taxonomy), kept in memory: the session that opens the tenant's term store.
using System;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomySession : ClientObject
    {
        internal TaxonomySession(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public static TaxonomySession GetTaxonomySession(ClientRuntimeContext context)
        {
            return new TaxonomySession(context, state => state.TermStore);
        }

        /// <summary>The tenant's one term store.</summary>
        public TermStore GetDefaultSiteCollectionTermStore()
        {
            return new TermStore(Context, state => state.TermStore);
        }

        /// <summary>The tenant's one term store (it also holds the keywords).</summary>
        public TermStore GetDefaultKeywordsTermStore()
        {
            return new TermStore(Context, state => state.TermStore);
        }
    }
}
