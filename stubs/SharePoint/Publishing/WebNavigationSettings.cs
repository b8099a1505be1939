// Stand-in for SharePoint Online CSOM (publishing navigation), kept in memory: the sources of a web's global and
// current navigation (its "globalNavigationSource" and "currentNavigationSource" in the state; none: inherited).
using System;
using Microsoft.SharePoint.Client.Taxonomy;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.Publishing.Navigation
{
    public enum StandardNavigationSource
    {
        Unknown,
        PortalProvider,
        TaxonomyProvider,
        InheritFromParentWeb
    }

    public class StandardNavigationSettings
    {
        internal StandardNavigationSettings(StandardNavigationSource source)
        {
            Source = source;
        }

        public StandardNavigationSource Source { get; set; }
    }

    public class WebNavigationSettings : ClientObject
    {
        public WebNavigationSettings(ClientRuntimeContext context, Web web) : base(context, web.Resolver)
        {
            WebData data = context.Run(state => web.Data<WebData>(state));
            GlobalNavigation = new StandardNavigationSettings(data.GlobalNavigationSource ?? StandardNavigationSource.InheritFromParentWeb);
            CurrentNavigation = new StandardNavigationSettings(data.CurrentNavigationSource ?? StandardNavigationSource.InheritFromParentWeb);
        }

        public StandardNavigationSettings GlobalNavigation { get; }

        public StandardNavigationSettings CurrentNavigation { get; }

        /// <summary>Saves the sources (the session is the term store the taxonomy provider would use).</summary>
        public void Update(TaxonomySession taxonomySession)
        {
            StandardNavigationSource global = GlobalNavigation.Source;
            StandardNavigationSource current = CurrentNavigation.Source;
            Context.Enqueue(state =>
            {
                WebData web = Require<WebData>(state);
                web.GlobalNavigationSource = global;
                web.CurrentNavigationSource = current;
                state.Changed = true;
            });
        }
    }
}
