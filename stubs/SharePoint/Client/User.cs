// Stand-in for SharePoint Online CSOM, kept in memory: a principal, and a user of a site collection.
using System;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class Principal : ClientObject
    {
        internal Principal(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public int Id
        {
            get { return Get((SiteUserData u) => u.Id); }
        }

        public string LoginName
        {
            get { return Get((SiteUserData u) => u.LoginName); }
        }

        public string Title
        {
            get { return Get((SiteUserData u) => u.Title); }
        }
    }

    public class User : Principal
    {
        internal User(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public string Email
        {
            get { return Get((SiteUserData u) => u.Email); }
        }

        public bool IsSiteAdmin
        {
            get { return Get((SiteUserData u) => u.IsSiteAdmin); }
        }
    }
}
