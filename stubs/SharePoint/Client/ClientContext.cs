// Stand-in for SharePoint Online CSOM, kept in memory: the context for one web (its url) and its site collection.
using System;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client
{
    public class ClientContext : ClientRuntimeContext
    {
        private Web _web;
        private Site _site;

        public ClientContext(string webFullUrl) : base(webFullUrl)
        {
        }

        public ClientContext(Uri webFullUrl) : base(webFullUrl?.AbsoluteUri)
        {
        }

        public ClientAuthenticationMode AuthenticationMode { get; set; }

        public Web Web
        {
            get { return _web ?? (_web = new Web(this, state => state.FindWeb(Url))); }
        }

        public Site Site
        {
            get { return _site ?? (_site = new Site(this, state => state.FindSite(Url))); }
        }
    }

    public enum ClientAuthenticationMode
    {
        Default = 0,
        FormsAuthentication = 1,
        Anonymous = 2
    }
}
