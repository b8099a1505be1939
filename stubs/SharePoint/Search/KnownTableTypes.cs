// Stand-in for SharePoint Online CSOM (search), kept in memory. Only names so far: the search query and its
// executor come with their callers.
namespace Microsoft.SharePoint.Client.Search.Query
{
    public static class KnownTableTypes
    {
        public const string RelevantResults = "RelevantResults";
    }

    public enum SortDirection
    {
        Ascending = 0,
        Descending = 1,
        FQLFormula = 2
    }
}
