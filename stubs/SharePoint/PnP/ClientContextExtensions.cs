// Stand-in for PnP (PnP.Framework's extension methods, which live in namespace Microsoft.SharePoint.Client), kept
// in memory over the CSOM stand-in.
using System;
using System.Linq;
using System.Linq.Expressions;

namespace Microsoft.SharePoint.Client
{
    public static class ClientContextExtensions
    {
        /// <summary>Runs ExecuteQuery; the in-memory server never throttles, so there is nothing to retry.</summary>
        public static void ExecuteQueryRetry(this ClientRuntimeContext clientContext, int retryCount = 10, int delay = 500, string userAgent = null)
        {
            clientContext.ExecuteQuery();
        }

        /// <summary>The bearer token the context sends (runs a request to get it); null when it uses credentials.</summary>
        public static string GetAccessToken(this ClientRuntimeContext clientContext)
        {
            clientContext.ExecuteQueryRetry();
            return clientContext.Caller?.BearerToken;
        }
    }

    public static class ClientObjectExtensions
    {
        /// <summary>Loads the property when it is not available yet, then returns it.</summary>
        public static TResult EnsureProperty<T, TResult>(this T clientObject, Expression<Func<T, TResult>> propertySelector) where T : ClientObject
        {
            Expression<Func<T, object>> retrieval = Expression.Lambda<Func<T, object>>(
                Expression.Convert(propertySelector.Body, typeof(object)), propertySelector.Parameters);
            EnsureProperties(clientObject, retrieval);
            return propertySelector.Compile()(clientObject);
        }

        /// <summary>Loads the properties that are not available yet.</summary>
        public static void EnsureProperties<T>(this T clientObject, params Expression<Func<T, object>>[] propertySelector) where T : ClientObject
        {
            Expression<Func<T, object>>[] missing = propertySelector.Where(p => !IsAvailable(clientObject, p)).ToArray();
            if (missing.Length == 0)
            {
                return;
            }
            clientObject.Context.Load(clientObject, missing);
            clientObject.Context.ExecuteQueryRetry();
        }

        private static bool IsAvailable(ClientObject clientObject, LambdaExpression selector)
        {
            Expression body = selector.Body;
            while (body.NodeType == ExpressionType.Convert)
            {
                body = ((UnaryExpression)body).Operand;
            }
            MemberExpression member = body as MemberExpression;
            return member != null && member.Expression == selector.Parameters[0] && clientObject.IsPropertyAvailable(member.Member.Name);
        }
    }
}
