/*
 * Abstraction over the current web request for the business layer: query string, URL, cookies,
 * session id, per-request items and the underlying HttpContext, which can also be replaced.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.SessionState;

namespace Briretro.BLL.Context
{
    public interface IContextData
    {
        bool IsWebContext { get; }
        NameValueCollection QueryString { get; }
        Uri Url { get; }
        string AppRelativeCurrentExecutionFilePath { get; }
        /// <summary>
        /// Write-only: callers can set the session state behavior but cannot read it back.
        /// </summary>
        SessionStateBehavior SessionStateBehavior { set; }
        IContextCookie GetCookie(string key);
        void SetSessionCookie(string key, string value);
        void SetPersistantCookie(string key, string value, DateTime expires);
        HttpContext GetHttpContext();
        void SetHttpContext(HttpContext context);
        string GetSessionId();
        void AddContextItem(object key, object value);
        object GetContextItem(object key);
    }
}
