// Stand-in for SharePoint Online CSOM, kept in memory: what ExecutingWebRequest handlers see of a request.
using System;
using System.Net;

namespace Microsoft.SharePoint.Client
{
    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs(WebRequestExecutor webRequestExecutor)
        {
            WebRequestExecutor = webRequestExecutor;
        }

        public WebRequestExecutor WebRequestExecutor { get; }
    }

    /// <summary>The request about to be sent: its HttpWebRequest (never sent) and its headers.</summary>
    public class WebRequestExecutor
    {
        /// <summary>
        /// Concrete here; the CSOM class is abstract.
        /// </summary>
        internal WebRequestExecutor(HttpWebRequest webRequest)
        {
            WebRequest = webRequest;
        }

        public HttpWebRequest WebRequest { get; }

        public WebHeaderCollection RequestHeaders
        {
            get { return WebRequest.Headers; }
        }
    }
}
