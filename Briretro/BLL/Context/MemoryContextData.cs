/*
 * IContextData implementation whose every property and method throws NotImplementedException, so
 * any use of it fails at runtime, including IsWebContext and the SessionStateBehavior setter.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Web;
using System.Web.SessionState;

namespace Briretro.BLL.Context
{
    public class MemoryContextData : IContextData
    {
        #region Properties

        public string AppRelativeCurrentExecutionFilePath
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Throws like everything else here, so callers cannot even use it to tell which kind of
        /// context they hold.
        /// </summary>
        public bool IsWebContext
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public IDictionary Items
        {
            get { throw new NotImplementedException(); }
        }

        public NameValueCollection QueryString
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Only a setter exists, and assigning it throws.
        /// </summary>
        public SessionStateBehavior SessionStateBehavior
        {
            set { throw new NotImplementedException(); }
        }

        public Uri Url
        {
            get { throw new NotImplementedException(); }
        }

        #endregion // Properties

        #region Methods

        /// <summary>
        /// Unlike WebContextData, which falls back to per-thread data slots outside a web request,
        /// these item methods store nothing.
        /// </summary>
        public void AddContextItem(object key, object value)
        {
            throw new NotImplementedException();
        }

        public object GetContextItem(object key)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Throws instead of returning null, as WebContextData does when no context is available.
        /// </summary>
        public IContextCookie GetCookie(string key)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Both this and SetHttpContext throw, so no HttpContext can be injected or read through
        /// this type.
        /// </summary>
        public HttpContext GetHttpContext()
        {
            throw new NotImplementedException();
        }

        public void SetHttpContext(HttpContext context)
        {
            throw new NotImplementedException();
        }

        public string GetSessionId()
        {
            throw new NotImplementedException();
        }

        public void SetPersistantCookie(string key, string value, DateTime expires)
        {
            throw new NotImplementedException();
        }

        public void SetSessionCookie(string key, string value)
        {
            throw new NotImplementedException();
        }

        #endregion // Methods

    }
}
