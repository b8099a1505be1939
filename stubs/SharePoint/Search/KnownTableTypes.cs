// Stand-in for SharePoint Online CSOM (search), kept in memory: the names of the tables a search returns.
namespace Microsoft.SharePoint.Client.Search.Query
{
    public static class KnownTableTypes
    {
        public const string RelevantResults = "RelevantResults";
        public const string RefinementResults = "RefinementResults";
    }

    public enum SortDirection
    {
        Ascending = 0,
        Descending = 1,
        FQLFormula = 2
    }
}
