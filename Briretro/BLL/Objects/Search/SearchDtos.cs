/*
 * Search results as rows of property-to-value dictionaries with a total count, plus the sort order
 * and caching mode options.
 */
using System.Collections.Generic;

namespace Briretro.BLL.Objects.Search
{
    public class SearchResult
    {
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        public IEnumerable<IDictionary<string, object>> ResultRows { get; set; } = new List<IDictionary<string, object>>();
        public int TotalRows { get; set; }
    }

    public class SearchOrder
    {
        public string Property { get; set; }
        public OrderDirection Direction { get; set; }
    }

    public enum OrderDirection
    {
        Asc,
        Desc
    }

    public enum SearchCachingType
    {
        None,
        GroupCaching
    }
}
