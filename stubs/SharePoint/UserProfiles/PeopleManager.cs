// Stand-in for SharePoint Online CSOM (user profiles), kept in memory: the people manager and a person's profile.
using System;
using System.Collections.Generic;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.UserProfiles
{
    public class PeopleManager : ClientObject
    {
        public PeopleManager(ClientRuntimeContext context) : base(context, state => state)
        {
        }

        /// <summary>The caller's profile (ServerObjectIsNull for an app, which has none).</summary>
        public PersonProperties GetMyProperties()
        {
            return new PersonProperties(Context, state => Context.Caller == null || Context.Caller.IsApp ? null : state.FindUser(Context.Caller.LoginName));
        }

        /// <summary>The profile of a login name, upn or email (ServerObjectIsNull when there is none).</summary>
        public PersonProperties GetPropertiesFor(string accountName)
        {
            return new PersonProperties(Context, state => state.FindUser(accountName));
        }
    }

    public class PersonProperties : ClientObject
    {
        internal PersonProperties(ClientRuntimeContext context, Func<SharePointState, object> resolve) : base(context, resolve)
        {
        }

        public string AccountName
        {
            get { return Get((TenantUserData u) => u.LoginName); }
        }

        public string DisplayName
        {
            get { return Get((TenantUserData u) => u.DisplayName); }
        }

        public string Email
        {
            get { return Get((TenantUserData u) => u.Email); }
        }

        public string PictureUrl
        {
            get { return Get((TenantUserData u) => u.PictureUrl); }
        }

        /// <summary>The profile's other properties by name (e.g. SPS-TimeZone, the user's regional settings).</summary>
        public IDictionary<string, string> UserProfileProperties
        {
            get { return Get((TenantUserData u) => new Dictionary<string, string>(u.Properties)); }
        }

        /// <summary>The person's profile page on the my-site host.</summary>
        public string UserUrl
        {
            get { return Get((SharePointState s, TenantUserData u) => s.MySiteHost() + "/Person.aspx?accountname=" + Uri.EscapeDataString(u.LoginName)); }
        }
    }
}
