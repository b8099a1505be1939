// Stand-in for SharePoint Online CSOM, kept in memory: the features active on a site collection or a web (their
// definition ids, kept in the state's "features" lists). There is no feature catalogue: any id can be activated.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    /// <summary>An active feature; the object's data is its definition id.</summary>
    public class Feature : ClientObject
    {
        internal Feature(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public Guid DefinitionId
        {
            get { return Context.Run(state => (Guid)Data<object>(state)); }
        }
    }

    public class FeatureCollection : ClientObjectCollection<Feature>
    {
        private readonly Func<SharePointState, List<Guid>> _features;

        /// <param name="features">the owner's list of active feature ids, or null when the owner does not exist</param>
        internal FeatureCollection(ClientRuntimeContext context, Func<SharePointState, List<Guid>> features)
            : base(context, state => features(state)?.Cast<object>(), data => new Feature(context, ActiveIn(features, (Guid)data)))
        {
            _features = features;
        }

        /// <summary>The feature if it is active; else, once loaded, its ServerObjectIsNull is true.</summary>
        public Feature GetById(Guid featureId)
        {
            return new Feature(Context, ActiveIn(_features, featureId));
        }

        /// <summary>
        /// Activates a feature. The request fails when it is already active and force is false, as SharePoint
        /// does; with force it is activated again (it stays active). It fails too when the state lists the farm's
        /// feature definitions ("featureDefinitions") without this one. The scope (where the definition is installed) is not checked.
        /// </summary>
        public Feature Add(Guid featureId, bool force, FeatureDefinitionScope featdefScope)
        {
            Context.Enqueue(state =>
            {
                List<Guid> features = Owner(state);
                if (state.FeatureDefinitions?.Count > 0 && !state.FeatureDefinitions.Contains(featureId))
                {
                    throw new ServerException("Feature with Id '" + featureId + "' is not installed in this farm, and cannot be added to this scope.",
                        "System.InvalidOperationException");
                }
                if (features.Contains(featureId))
                {
                    if (!force)
                    {
                        throw new ServerException("Feature with Id '" + featureId + "' is already activated at scope '" + Scope(state) + "'.",
                            "System.InvalidOperationException");
                    }
                    return;
                }
                features.Add(featureId);
                state.Changed = true;
            });
            return new Feature(Context, ActiveIn(_features, featureId));
        }

        /// <summary>Deactivates a feature; the request fails when it is not active (force or not).</summary>
        public void Remove(Guid featureId, bool force)
        {
            Context.Enqueue(state =>
            {
                List<Guid> features = Owner(state);
                if (!features.Remove(featureId))
                {
                    throw new ServerException("Feature with Id '" + featureId + "' is not activated at this scope.",
                        "System.InvalidOperationException");
                }
                state.Changed = true;
            });
        }

        private List<Guid> Owner(SharePointState state)
        {
            List<Guid> features = _features(state);
            if (features == null)
            {
                throw new ServerException("The object does not exist.", "Microsoft.SharePoint.Client.ResourceNotFoundException");
            }
            return features;
        }

        /// <summary>The url of the site collection or web whose list this is (for messages).</summary>
        private string Scope(SharePointState state)
        {
            List<Guid> features = _features(state);
            SiteData site = state.Sites.FirstOrDefault(s => s.Features == features);
            if (site != null)
            {
                return site.Url.TrimEnd('/');
            }
            WebData web = state.Sites.SelectMany(s => SharePointState.AllWebs(s.RootWeb)).FirstOrDefault(w => w.Features == features);
            return web == null ? "" : state.WebUrl(web);
        }

        private static Func<SharePointState, object> ActiveIn(Func<SharePointState, List<Guid>> features, Guid id)
        {
            return state => features(state)?.Contains(id) == true ? (object)id : null;
        }
    }

    /// <summary>Where a feature definition is installed.</summary>
    public enum FeatureDefinitionScope
    {
        None = 0,
        Farm = 1,
        Site = 2,
        Web = 3
    }
}
