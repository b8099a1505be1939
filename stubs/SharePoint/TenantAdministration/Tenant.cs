// Stand-in for SharePoint Online CSOM (tenant administration), kept in memory: the tenant admin API on a context
// for the tenant admin site (a site whose host contains "-admin."), for app-only callers and tenant admins.
// CreateSite adds the site collection to the state at ExecuteQuery, RemoveSite deletes it; their operations are complete at once.
using System;
using System.Linq;
using Microsoft.SharePoint.Client;
using Stubs.SharePoint;

namespace Microsoft.Online.SharePoint.TenantAdministration
{
    /// <summary>The tenant; the object's data is the tenant admin site.</summary>
    public class Tenant : ClientObject
    {
        private const string AdminHostMark = "-admin.";

        /// <summary>
        /// The tenant for a context on the tenant admin site. Any request that uses it fails with a ServerException
        /// on another site, and with a ServerUnauthorizedAccessException for a user who is not a tenant admin.
        /// </summary>
        public Tenant(ClientRuntimeContext context) : base(context, AdminSite(context))
        {
        }

        /// <summary>The url of the tenant's root site collection (the admin host less "-admin").</summary>
        public string RootSiteUrl
        {
            get { return Get((SiteData admin) => RootSiteUrlOf(admin)); }
        }

        /// <summary>
        /// Creates a site collection (at ExecuteQuery). The request fails when the url is not a free site
        /// collection url of the tenant (its root host, under /sites/ or /teams/) or the owner is not a tenant user.
        /// </summary>
        public SpoOperation CreateSite(SiteCreationProperties siteCreationProperties)
        {
            if (siteCreationProperties == null)
            {
                throw new ArgumentNullException(nameof(siteCreationProperties));
            }
            SiteCreationProperties properties = Copy(siteCreationProperties);
            SpoOperation operation = new SpoOperation(Context);
            Context.Enqueue(state =>
            {
                SiteData admin = Require<SiteData>(state);
                SiteData site = NewSite(state, RootSiteUrlOf(admin), properties);
                state.Sites.Add(site);
                state.Normalize();
                state.Changed = true;
                operation.Complete(site.Url);
            });
            return operation;
        }

        /// <summary>The properties of the site collection at the url; the request fails when there is none.</summary>
        public SiteProperties GetSitePropertiesByUrl(string url, bool includeDetail)
        {
            Func<SharePointState, object> admin = AdminSite(Context);
            return FailWhenMissing(new SiteProperties(Context, state => admin(state) == null ? null : SiteCollection(state, url)),
                "Microsoft.Online.SharePoint.Common.SpoNoSiteException", "Cannot get site " + url + ".");
        }

        /// <summary>Deletes the site collection at the url (at ExecuteQuery); the request fails when there is none.</summary>
        public SpoOperation RemoveSite(string siteUrl)
        {
            SpoOperation operation = new SpoOperation(Context);
            Context.Enqueue(state =>
            {
                Require<SiteData>(state);
                SiteData site = SiteCollection(state, siteUrl);
                if (site == null)
                {
                    throw new ServerException("Cannot get site " + siteUrl + ".", "Microsoft.Online.SharePoint.Common.SpoNoSiteException");
                }
                state.Sites.Remove(site);
                state.Changed = true;
                operation.Complete(site.Url);
            });
            return operation;
        }

        private static SiteData SiteCollection(SharePointState state, string url)
        {
            return state.Sites.FirstOrDefault(s => string.Equals(s.Url.TrimEnd('/'), url?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The admin site of the context, after checking the caller; null when the site does not exist.</summary>
        private static Func<SharePointState, object> AdminSite(ClientRuntimeContext context)
        {
            return state =>
            {
                SiteData site = state.FindSite(context.Url);
                if (site == null)
                {
                    return null;
                }
                if (!IsAdminSite(site))
                {
                    throw new ServerException("Current site is not a tenant administration site.", "Microsoft.SharePoint.SPException");
                }
                Caller caller = context.Caller;
                if (caller == null || (!caller.IsApp && state.FindUser(caller.LoginName)?.IsTenantAdmin != true))
                {
                    throw new ServerUnauthorizedAccessException();
                }
                return site;
            };
        }

        private static bool IsAdminSite(SiteData site)
        {
            Uri uri;
            return Uri.TryCreate(site.Url, UriKind.Absolute, out uri)
                && uri.Host.IndexOf(AdminHostMark, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>https://contoso-admin.sharepoint.com/ → https://contoso.sharepoint.com</summary>
        private static string RootSiteUrlOf(SiteData admin)
        {
            Uri uri = new Uri(admin.Url);
            int mark = uri.Host.IndexOf(AdminHostMark, StringComparison.OrdinalIgnoreCase);
            string host = uri.Host.Substring(0, mark) + "." + uri.Host.Substring(mark + AdminHostMark.Length);
            return uri.Scheme + "://" + host + (uri.IsDefaultPort ? "" : ":" + uri.Port);
        }

        private static SiteData NewSite(SharePointState state, string rootSiteUrl, SiteCreationProperties properties)
        {
            Uri uri;
            Uri root = new Uri(rootSiteUrl);
            if (string.IsNullOrWhiteSpace(properties.Url) || !Uri.TryCreate(properties.Url, UriKind.Absolute, out uri)
                || !string.Equals(uri.Authority, root.Authority, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(uri.Scheme, root.Scheme, StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            {
                throw new ServerException("The URL '" + properties.Url + "' is not a valid site collection URL of this tenant ("
                    + rootSiteUrl + ").", "System.ArgumentException");
            }
            string path = SharePointState.PathOf(properties.Url);
            string url = root.Scheme + "://" + root.Authority + path;
            if (state.Sites.Any(s => string.Equals(s.Url.TrimEnd('/'), url.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                || state.FindWeb(url) != null)
            {
                throw new ServerException("A site already exists at url " + url + ".", "Microsoft.Online.SharePoint.Common.SpoException");
            }
            string[] segments = path.Trim('/').Split('/');
            if (segments.Length != 2 || !(string.Equals(segments[0], "sites", StringComparison.OrdinalIgnoreCase)
                || string.Equals(segments[0], "teams", StringComparison.OrdinalIgnoreCase)) || segments[1].Length == 0)
            {
                throw new ServerException("The URL '" + properties.Url + "' is not under a managed path of this tenant (/sites/NAME or /teams/NAME).",
                    "System.ArgumentException");
            }
            TenantUserData owner = state.FindUser(properties.Owner);
            if (owner == null)
            {
                throw new ServerException("The user '" + properties.Owner + "' does not exist or is not unique.", "Microsoft.SharePoint.SPException");
            }
            SiteData site = new SiteData
            {
                Id = Guid.NewGuid(),
                Url = url,
                Owner = owner.Upn,
                StorageMaximumLevel = properties.StorageMaximumLevel,
                RootWeb = new WebData
                {
                    Id = Guid.NewGuid(),
                    Title = properties.Title,
                    Language = properties.Lcid == 0 ? 1033 : properties.Lcid,
                    TimeZoneId = properties.TimeZoneId == 0 ? SharePointState.DefaultTimeZoneId : properties.TimeZoneId,
                    Template = string.IsNullOrEmpty(properties.Template) ? null : properties.Template,
                    ServerRelativeUrl = path,
                    Lists = ListCollection.StandardLists()
                }
            };
            SiteUserData siteOwner = state.EnsureSiteUser(site, owner.LoginName);
            siteOwner.IsSiteAdmin = true;
            return site;
        }

        /// <summary>The values at the time of the call (the request carries them, not the object).</summary>
        private static SiteCreationProperties Copy(SiteCreationProperties p)
        {
            return new SiteCreationProperties
            {
                Url = p.Url,
                Title = p.Title,
                Owner = p.Owner,
                Template = p.Template,
                Lcid = p.Lcid,
                TimeZoneId = p.TimeZoneId,
                StorageMaximumLevel = p.StorageMaximumLevel,
                UserCodeMaximumLevel = p.UserCodeMaximumLevel
            };
        }
    }

    /// <summary>
    /// A long-running tenant operation (site creation). The in-memory server finishes it within the request that
    /// started it: after that ExecuteQuery IsComplete is true and HasTimedout false.
    /// </summary>
    public class SpoOperation : ClientObject
    {
        private readonly Holder _holder;

        internal SpoOperation(ClientRuntimeContext context) : this(context, new Holder())
        {
        }

        private SpoOperation(ClientRuntimeContext context, Holder holder) : base(context, state => holder.Data)
        {
            _holder = holder;
        }

        public bool IsComplete
        {
            get { return Get((OperationData o) => o.IsComplete); }
        }

        public bool HasTimedout
        {
            get { return Get((OperationData o) => o.HasTimedout); }
        }

        /// <summary>Milliseconds to wait before asking again.</summary>
        public int PollingInterval
        {
            get { return Get((OperationData o) => o.PollingInterval); }
        }

        /// <summary>Called by the request that creates the site: the operation is done.</summary>
        internal void Complete(string url)
        {
            _holder.Data = new OperationData { Url = url, IsComplete = true, PollingInterval = 15000 };
        }

        /// <summary>The operation's data; null until the request that started it ran.</summary>
        private sealed class Holder
        {
            public OperationData Data { get; set; }
        }

        private sealed class OperationData
        {
            public string Url { get; set; }
            public bool IsComplete { get; set; }
            public bool HasTimedout { get; set; }
            public int PollingInterval { get; set; }
        }
    }
}
