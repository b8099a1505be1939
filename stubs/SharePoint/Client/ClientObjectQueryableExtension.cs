// Stand-in for SharePoint Online CSOM: Include in a Load of a collection (the in-memory items are whole, so it only names them).
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Microsoft.SharePoint.Client
{
    public static class ClientObjectQueryableExtension
    {
        public static IEnumerable<T> Include<T>(this IEnumerable<T> clientObjects, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            return clientObjects;
        }
    }
}
