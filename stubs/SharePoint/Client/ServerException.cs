// Stand-in for SharePoint Online CSOM, kept in memory: an error the server reported for one of the operations.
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
