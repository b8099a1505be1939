// Stand-in for SharePoint Online CSOM, kept in memory: a collection of site users (a group's members).
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class UserCollection : ClientObjectCollection<User>
    {
        internal UserCollection(ClientRuntimeContext context, Func<SharePointState, IEnumerable<SiteUserData>> users)
            : base(context, users, data => new User(context, state => users(state)?.FirstOrDefault(u => u.Id == ((SiteUserData)data).Id)))
        {
        }
    }
}
