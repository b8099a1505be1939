/*
 * Adds or removes one feature on the site collection at the search center URL, as a reversible
 * search site installation step. Do and Undo each open their own app-only client context, load the
 * site's activated features, and change something only when the feature's state differs from the
 * one wanted, so calling either one twice has no further effect.
 */
using System;
using System.Linq;
using Microsoft.SharePoint.Client;
using Briretro.BLL.Factories;

namespace Noticeboard.BLL.SearchSite.Actions
{
    public class ActivateSiteFeature : ISearchSiteInstallationAction
    {
        private readonly ISharepointContextFactory _contextFactory;
        private Guid _featureId;

        public ActivateSiteFeature(ISharepointContextFactory contextFactory, Guid featureId)
        {
            _contextFactory = contextFactory;
            _featureId = featureId;
        }

        public void Do(SearchSiteOptions options)
        {
            using (var spContext = _contextFactory.GetAppOnlyClientContext(options.searchCenterUrl))
            {
                // EnsureProperty loads the Features collection before the LINQ check, which
                // matches on DefinitionId.
                var featureActivated = spContext.Site.EnsureProperty(s => s.Features).Any(f => f.DefinitionId == _featureId);
                if (!featureActivated)
                {
                    // The second argument is the force flag, left false; the definition is looked
                    // up at farm scope.
                    spContext.Site.Features.Add(_featureId, false, FeatureDefinitionScope.Farm);
                    spContext.ExecuteQueryRetry();
                }
            }
        }

        public void Undo(SearchSiteOptions options)
        {
            using (var spContext = _contextFactory.GetAppOnlyClientContext(options.searchCenterUrl))
            {
                var featureActivated = spContext.Site.EnsureProperty(s => s.Features).Any(f => f.DefinitionId == _featureId);
                if (featureActivated)
                {
                    spContext.Site.Features.Remove(_featureId, false);
                    // The removal and the web update are sent together in the single round trip
                    // that follows.
                    spContext.Web.Update();
                    spContext.ExecuteQueryRetry();
                }
            }
        }
    }
}
