// Stand-in for SharePoint Online CSOM search, kept in memory: runs a keyword query, at the next ExecuteQuery, on the
// documents of its result source (SearchIndex): refinement filters, reordering rules, duplicate trimming, sorting,
// paging, the selected properties, and the refiners' counts.
using System;
using System.Collections.Generic;
using System.Linq;
using Stubs.SharePoint;

namespace Microsoft.SharePoint.Client.Search.Query
{
    public class SearchExecutor
    {
        private static readonly string[] DefaultProperties = { "Title", "Path", "Author", "Size", "LastModifiedTime", "ContentTypeId", "SiteId", "WebId" };

        private readonly ClientRuntimeContext _context;

        public SearchExecutor(ClientRuntimeContext context)
        {
            _context = context;
        }

        public ClientResult<ResultTableCollection> ExecuteQuery(KeywordQuery query)
        {
            var result = new ClientResult<ResultTableCollection>();
            _context.Enqueue(state => result.Value = Run(state, query));
            return result;
        }

        private static ResultTableCollection Run(SharePointState state, KeywordQuery query)
        {
            var match = KeywordQueryLanguage.Parse(query.QueryText);
            var filters = query.RefinementFilters.Where(f => !string.IsNullOrWhiteSpace(f)).Select(KeywordQueryLanguage.ParseFql).ToList();
            var rules = query.ReorderingRules.Select(r => new { Match = KeywordQueryLanguage.Parse(r.MatchValue), r.Boost }).ToList();
            var hits = SearchIndex.Documents(state, query.SourceId)
                .Select((document, index) => new Hit { Document = document, DocId = index + 1 })
                .Where(x => match(x.Document.Properties) && filters.All(f => f(x.Document.Properties)))
                .ToList();
            // Rank here is only the sum of the Boost of each reordering rule that the document
            // matches, so it is 0 when there are no such rules. SharePoint computes a relevance
            // score from its ranking model.
            hits.ForEach(x => x.Rank = rules.Where(r => r.Match(x.Document.Properties)).Sum(r => r.Boost));
            int totalIncludingDuplicates = hits.Count;
            if (query.TrimDuplicates)
            {
                hits = hits.GroupBy(x => x.Document.DuplicateKey ?? "doc" + x.DocId).Select(g => g.First()).ToList();
            }

            var comparer = Comparer<object>.Create(KeywordQueryLanguage.CompareValues);
            var sorted = hits.OrderBy(x => 0);
            foreach (var sort in query.SortList.DefaultIfEmpty(new Sort { Property = "Rank", Direction = SortDirection.Descending }))
            {
                Func<Hit, object> key = x => string.Equals(sort.Property, "Rank", StringComparison.OrdinalIgnoreCase)
                    ? x.Rank : KeywordQueryLanguage.Value(x.Document.Properties, sort.Property);
                sorted = sort.Direction == SortDirection.Descending ? sorted.ThenByDescending(key, comparer) : sorted.ThenBy(key, comparer);
            }
            hits = sorted.ToList();

            var select = query.SelectProperties.Count > 0 ? query.SelectProperties.ToList() : DefaultProperties.ToList();
            var rows = hits.Skip(Math.Max(query.StartRow, 0)).Take(Math.Max(query.RowLimit, 0)).Select(x =>
            {
                IDictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in select)
                {
                    row[property] = KeywordQueryLanguage.Value(x.Document.Properties, property);
                }
                row["Rank"] = (double)x.Rank;
                row["DocId"] = (long)x.DocId;
                return row;
            }).ToList();

            var tables = new ResultTableCollection
            {
                new ResultTable
                {
                    TableType = KnownTableTypes.RelevantResults,
                    ResultRows = rows,
                    RowCount = rows.Count,
                    TotalRows = hits.Count,
                    TotalRowsIncludingDuplicates = totalIncludingDuplicates
                }
            };
            if (!string.IsNullOrWhiteSpace(query.Refiners))
            {
                // Options in parentheses after a refiner name, such as filter or sort, are dropped
                // here, and every distinct value is listed; SharePoint applies these options to
                // the refinement entries.
                var refinements = KeywordQueryLanguage.SplitTopLevel(query.Refiners).Select(r => r.Split('(')[0].Trim())
                    .SelectMany(refiner => hits.SelectMany(x => KeywordQueryLanguage.Values(x.Document.Properties, refiner).Select(Convert.ToString))
                        .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
                        .Select(g => (IDictionary<string, object>)new Dictionary<string, object>
                        {
                            { "RefinerName", refiner },
                            { "RefinementName", g.Key },
                            { "RefinementValue", g.Key },
                            { "RefinementToken", KeywordQueryLanguage.RefinementToken(g.Key) },
                            { "RefinementCount", (long)g.Count() }
                        }))
                    .ToList();
                tables.Add(new ResultTable { TableType = KnownTableTypes.RefinementResults, ResultRows = refinements, RowCount = refinements.Count, TotalRows = refinements.Count });
            }
            return tables;
        }

        private sealed class Hit
        {
            public SearchDocument Document;
            public int DocId;
            public int Rank;
        }
    }
}
