// Stand-in for SharePoint Online CSOM, kept in memory: a principal (a user or a group), and a user of a site collection.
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
            get { return Get((object p) => IdOf(p)); }
        }

        /// <summary>A user's login name; a group's is its title.</summary>
        public string LoginName
        {
            get { return Get((object p) => p is GroupData g ? g.Title : ((SiteUserData)p).LoginName); }
        }

        public string Title
        {
            get { return Get((object p) => p is GroupData g ? g.Title : ((SiteUserData)p).Title); }
        }

        /// <summary>The id of a site user or a group.</summary>
        internal static int IdOf(object principal)
        {
            return principal is GroupData g ? g.Id : ((SiteUserData)principal).Id;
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
