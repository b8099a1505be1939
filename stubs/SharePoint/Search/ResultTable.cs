// Stand-in for SharePoint Online CSOM search, kept in memory: the tables a search returns.
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client.Search.Query
{
    public class ResultTable
    {
        public string TableType { get; internal set; }
        public IEnumerable<IDictionary<string, object>> ResultRows { get; internal set; }
        public int RowCount { get; internal set; }
        /// <summary>The matches of the query on all pages, duplicates trimmed when asked.</summary>
        public int TotalRows { get; internal set; }
        public int TotalRowsIncludingDuplicates { get; internal set; }
    }

    public class ResultTableCollection : List<ResultTable>
    {
    }
}
