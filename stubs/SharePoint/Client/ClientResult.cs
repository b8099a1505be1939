// Stand-in for SharePoint Online CSOM, kept in memory: the value a server method returns, set by ExecuteQuery.
namespace Microsoft.SharePoint.Client
{
    public class ClientResult<T>
    {
        public T Value { get; internal set; }
    }
}
