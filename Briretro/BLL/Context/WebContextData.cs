/*
 * IContextData backed by the current ASP.NET HttpContext, or by one injected through
 * SetHttpContext, which takes precedence. Every member resolves the context through
 * GetHttpContext. With no context, readers return null and writers do nothing, while item storage
 * falls back to named thread data slots, so the same calls work inside and outside a web request.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.SessionState;

namespace Briretro.BLL.Context
{
    public class WebContextData : IContextData
    {
        // ManualSetContext is a property used for the unit tests, where we need to manually
        // set the context.
        private HttpContext _ManualSetContext;
        
        #region Properties

        public bool IsWebContext
        {
            get { return GetHttpContext() != null; }
        }
        #endregion // Properties


        #region Public Methods

        public IContextCookie GetCookie(string key)
        {
            var context = GetHttpContext();
            // A context without an assigned handler is treated like no context, and the method
            // returns null instead of reading cookies.
            if (context == null || context.Handler == null)
            {
                return null;
            }
            var cookie = context.Request.Cookies.Get(key);
            return cookie == null ? null : new WebCookie(cookie);
        }

        /// <summary>
        /// No Expires is set, so the cookie lasts only for the browser session; without a context
        /// the call does nothing.
        /// </summary>
        public void SetSessionCookie(string key, string value)
        {
            var cookie = new HttpCookie(key, value);
            var context = GetHttpContext();
            context?.Response.Cookies.Add(cookie);
        }

        public void SetPersistantCookie(string key, string value, DateTime expires)
        {
            var cookie = new HttpCookie(key, value);
            cookie.Expires = expires;
            var context = GetHttpContext();
            context?.Response.Cookies.Add(cookie);
        }

        public void SetSessionStateBehavior(SessionStateBehavior behavior)
        {
            var context = GetHttpContext();
            context?.SetSessionStateBehavior(behavior);
        }

        /// <summary>
        /// The injected context wins over HttpContext.Current; the "?? null" changes nothing, so
        /// the result is null outside a request when nothing was injected.
        /// </summary>
        public HttpContext GetHttpContext()
        {
            if (_ManualSetContext != null)
            {
                return _ManualSetContext;
            }

            return HttpContext.Current ?? null;
        }

        public void SetHttpContext(HttpContext context)
        {
            _ManualSetContext = context;
        }

        /// <summary>
        /// Lookup order is the sessionId header, then the first comma-separated value of the
        /// sessionId query parameter, then the ASP.NET_SessionId cookie; the literal text "null" is
        /// skipped in the first two. E.g. ?sessionId=abc,def returns "abc".
        /// </summary>
        public string GetSessionId()
        {
            var context = GetHttpContext();

            if (context == null)
            {
                return null;
            }

            if (context.Request.Headers["sessionId"] != null && context.Request.Headers["sessionId"] != "null") {
              return context.Request.Headers["sessionId"];
            }

            if (context.Request.QueryString["sessionId"]?.Split(',')[0] != null && context.Request.QueryString["sessionId"]?.Split(',')[0] != "null") {
              return context.Request.QueryString["sessionId"]?.Split(',')[0];
            }

            return context.Request.Cookies["ASP.NET_SessionId"]?.Value;
        }

        public void AddContextItem(object key, object value)
        {
            var context = GetHttpContext();
            if (context != null)
            {

                // Items.Add throws on an existing key, so the old entry is removed first, and the
                // last write wins.
                if (context.Items.Contains(key))
                {
                    context.Items.Remove(key);
                }
                context.Items.Add(key, value);
            }
            else
            {
                // We are in a non-web context and need another way to keep track of the data 
                System.Threading.Thread.SetData(System.Threading.Thread.GetNamedDataSlot(key.ToString()), value);
            }
        }

        /// <summary>
        /// Thread slots are named by key.ToString(), so distinct keys with the same text share a
        /// slot, and values stored on one thread are not visible on another; missing keys yield
        /// null in both branches.
        /// </summary>
        public object GetContextItem(object key)
        {
            var context = GetHttpContext();
            if (context != null)
            {
                return context.Items[key];
            }
            else
            {
                // We are in a non-web context and need another way to keep track of the data 
                return System.Threading.Thread.GetData(System.Threading.Thread.GetNamedDataSlot(key.ToString()));
            }
        }

        #endregion // Public Methods

        /// <summary>
        /// Like Url and AppRelativeCurrentExecutionFilePath below, this returns null when there is
        /// no context.
        /// </summary>
        public NameValueCollection QueryString
        {
            get
            {
                var context = GetHttpContext();
                return context?.Request.QueryString;
            }
        }

        public Uri Url
        {
            get
            {
                var context = GetHttpContext();
                return context?.Request.Url;
            }
        }

        public string AppRelativeCurrentExecutionFilePath
        {
            get
            {
                var context = GetHttpContext();
                return context?.Request.AppRelativeCurrentExecutionFilePath;
            }
        }

        /// <summary>
        /// Write-only and equivalent to SetSessionStateBehavior; without a context the value is
        /// discarded.
        /// </summary>
        public SessionStateBehavior SessionStateBehavior
        {
            set
            {
                var context = GetHttpContext();
                context?.SetSessionStateBehavior(value);
            }
        }
    }
}
