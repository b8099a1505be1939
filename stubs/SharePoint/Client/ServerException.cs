// Stand-in for SharePoint Online CSOM, kept in memory: an error the server reported for one of the operations,
// and its "Access denied" kind.
using System;

namespace Microsoft.SharePoint.Client
{
    public class ServerException : Exception
    {
        internal ServerException(string message, string serverErrorTypeName) : base(message)
        {
            ServerErrorTypeName = serverErrorTypeName;
            ServerErrorCode = -2146232832;
        }

        public string ServerErrorTypeName { get; }

        public int ServerErrorCode { get; }
    }
}

namespace Microsoft.SharePoint.Client
{
    /// <summary>The server refused the caller (CSOM's "Access denied" error).</summary>
    public class ServerUnauthorizedAccessException : ServerException
    {
        internal ServerUnauthorizedAccessException()
            : base("Access denied. You do not have permission to perform this action or access this resource.", "System.UnauthorizedAccessException")
        {
        }
    }
}
