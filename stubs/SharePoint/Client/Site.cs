// Stand-in for SharePoint Online CSOM, kept in memory: a site collection, its owner, its active features and its
// user custom actions.
using System;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class Site : ClientObject
    {
        private Web _rootWeb;
        private FeatureCollection _features;
        private UserCustomActionCollection _userCustomActions;
        private User _owner;

        internal Site(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public Guid Id
        {
            get { return Get((SiteData s) => s.Id); }
        }

        public string Url
        {
            get { return Get((SiteData s) => s.Url.TrimEnd('/')); }
        }

        public string ServerRelativeUrl
        {
            get { return Get((SiteData s) => s.RootWeb.ServerRelativeUrl); }
        }

        public Web RootWeb
        {
            get { return _rootWeb ?? (_rootWeb = new Web(Context, state => (Resolve(state) as SiteData)?.RootWeb)); }
        }

        /// <summary>
        /// The primary site collection administrator: the site's "owner" in the state, else its first site admin,
        /// else its first user; a request that reads it fails when the site has none of these.
        /// </summary>
        public User Owner
        {
            get
            {
                return _owner ?? (_owner = new User(Context, state =>
                {
                    SiteData site = Resolve(state) as SiteData;
                    return site == null ? null : state.SiteOwner(site);
                }));
            }
        }

        /// <summary>The web of the site collection with the id; a Load of it fails the request when there is none.</summary>
        public Web OpenWebById(Guid gWebId)
        {
            Web web = new Web(Context, state => Resolve(state) is SiteData s ? SharePointState.AllWebs(s.RootWeb).FirstOrDefault(w => w.Id == gWebId) : null);
            return FailLoadWhenMissing(web, "System.IO.FileNotFoundException", "The system cannot find the file specified.");
        }

        /// <summary>The gallery of the root web with the template type (e.g. 113, the web part gallery).</summary>
        public List GetCatalog(int typeCatalog)
        {
            return RootWeb.GetCatalog(typeCatalog);
        }

        /// <summary>The site collection scoped features that are active.</summary>
        public FeatureCollection Features
        {
            get { return _features ?? (_features = new FeatureCollection(Context, state => (Resolve(state) as SiteData)?.Features)); }
        }

        public UserCustomActionCollection UserCustomActions
        {
            get
            {
                return _userCustomActions
                    ?? (_userCustomActions = new UserCustomActionCollection(Context, state => (Resolve(state) as SiteData)?.UserCustomActions));
            }
        }

        /// <summary>The web of a server-relative url (or one relative to the site) in this site collection; the request fails when there is none.</summary>
        public Web OpenWeb(string strUrl)
        {
            return FailWhenMissing(new Web(Context, state =>
            {
                SiteData site = Resolve(state) as SiteData;
                string path = strUrl.StartsWith("/") ? strUrl : site?.RootWeb.ServerRelativeUrl.TrimEnd('/') + "/" + strUrl;
                return site == null ? null : SharePointState.AllWebs(site.RootWeb)
                    .FirstOrDefault(w => string.Equals(w.ServerRelativeUrl.TrimEnd('/'), path.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            }), "System.IO.FileNotFoundException", "File Not Found.");
        }
    }
}
