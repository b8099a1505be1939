// Stand-in for SharePoint Online CSOM search, kept in memory: the keyword query and the members it carries.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client.Search.Query
{
    public class KeywordQuery
    {
        public KeywordQuery(ClientRuntimeContext context)
        {
            Context = context;
        }

        public ClientRuntimeContext Context { get; }
        public string QueryText { get; set; }
        /// <summary>The rows a page holds (10 unless set, as in SharePoint).</summary>
        public int RowLimit { get; set; } = 10;
        public int StartRow { get; set; }
        public bool TrimDuplicates { get; set; } = true;
        public bool EnableQueryRules { get; set; } = true;
        /// <summary>The result source: the people source searches user profiles, any other the site content.</summary>
        public Guid SourceId { get; set; }
        /// <summary>Comma-separated managed properties whose values are counted in a RefinementResults table.</summary>
        public string Refiners { get; set; }
        public StringCollection SelectProperties { get; } = new StringCollection();
        public StringCollection RefinementFilters { get; } = new StringCollection();
        public SortCollection SortList { get; } = new SortCollection();
        public ReorderingRuleCollection ReorderingRules { get; } = new ReorderingRuleCollection();
        public KeywordQueryProperties Properties { get; } = new KeywordQueryProperties();
    }

    public class StringCollection : List<string>
    {
    }

    public class Sort
    {
        public string Property { get; set; }
        public SortDirection Direction { get; set; }
    }

    public class SortCollection : List<Sort>
    {
        public void Add(string strProperty, SortDirection direction)
        {
            Add(new Sort { Property = strProperty, Direction = direction });
        }
    }

    public enum ReorderingRuleMatchType
    {
        ResultContainsKeyword = 0,
        TitleContainsKeyword = 1,
        TitleMatchesKeyword = 2,
        UrlStartsWith = 3,
        UrlExactlyMatches = 4,
        ContentTypeIs = 5,
        FileExtensionMatches = 6,
        ResultHasTag = 7,
        ManualCondition = 8,
        ResultContainsWord = 9,
        ResultHasSpecificPropertyValue = 10
    }

    /// <summary>Moves the results that match (MatchValue as a query) up by Boost.</summary>
    public class ReorderingRule
    {
        public ReorderingRuleMatchType MatchType { get; set; }
        public string MatchValue { get; set; }
        public int Boost { get; set; }
    }

    public class ReorderingRuleCollection : List<ReorderingRule>
    {
        public void Add(ReorderingRuleMatchType matchType, string matchValue, int boost)
        {
            Add(new ReorderingRule { MatchType = matchType, MatchValue = matchValue, Boost = boost });
        }
    }

    public class QueryPropertyValue
    {
        public string StrVal { get; set; }
        public int QueryPropertyValueTypeIndex { get; set; }
    }

    /// <summary>Named query properties (e.g. RestrictToGroups), kept with the query.</summary>
    public class KeywordQueryProperties : Dictionary<string, QueryPropertyValue>
    {
        public KeywordQueryProperties() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        public void SetQueryPropertyValue(string name, QueryPropertyValue value)
        {
            this[name] = value;
        }

        public QueryPropertyValue GetQueryPropertyValue(string name)
        {
            QueryPropertyValue value;
            return TryGetValue(name, out value) ? value : null;
        }
    }
}
