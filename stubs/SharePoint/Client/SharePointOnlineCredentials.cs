// Stand-in for SharePoint Online CSOM, kept in memory: user name and password credentials. A request with them
// acts as that tenant user; the password is not checked beyond being non-empty.
using System;
using System.Net;
using System.Security;

namespace Microsoft.SharePoint.Client
{
    public class SharePointOnlineCredentials : ICredentials
    {
        public SharePointOnlineCredentials(string username, SecureString password)
        {
            if (string.IsNullOrEmpty(username))
            {
                throw new ArgumentNullException(nameof(username));
            }
            if (password == null)
            {
                throw new ArgumentNullException(nameof(password));
            }
            UserName = username;
            Password = password.Copy();
        }

        public string UserName { get; }

        internal SecureString Password { get; }

        public NetworkCredential GetCredential(Uri uri, string authType)
        {
            return new NetworkCredential(UserName, Password);
        }
    }
}
