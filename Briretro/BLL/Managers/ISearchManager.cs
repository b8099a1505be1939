/*
 * Runs SharePoint search queries through a ClientContext. Most methods take a query, the
 * properties to select and the context, and return rows as dictionaries of property name and
 * value, or a SearchResult. Some narrow the query further: by order property, result source,
 * source id, sort properties or caching type. The user lookups take login names and a host URL
 * instead of a context.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;
using Briretro.BLL.Objects.Search;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Managers
{
    public interface ISearchManager
    {
        IEnumerable<IDictionary<string, object>> GetAllResultsByQuery(string query, List<string> properties, ClientContext clientContext, int startRow, int rowLimit);
        /// <summary>
        /// The only difference from the overload above is the trimDuplicates flag.
        /// </summary>
        IEnumerable<IDictionary<string, object>> GetAllResultsByQuery(string query, List<string> properties, ClientContext clientContext, int startRow, int rowLimit, bool trimDuplicates);
        IEnumerable<IDictionary<string, object>> GetByQuery(string query, List<string> properties, ClientContext clientContext, int startRow, int rowLimit);
        IEnumerable<IDictionary<string, object>> GetEditorPages(string query, List<string> properties, string orderProperty, ClientContext clientContext, string resultSource);
        /// <summary>
        /// Takes a SearchCachingType, unlike the other queries.
        /// </summary>
        IEnumerable<IDictionary<string, object>> GetCorporateNews(string query, int count, List<string> properties, string orderProperty, bool ascending, SearchCachingType cachingType, string resultSource, ClientContext clientContext);
        IEnumerable<IDictionary<string, object>> GetBirthdays(string query, string sourceId, string orderProperty, List<string> properties, ClientContext clientContext);
        /// <summary>
        /// Takes a count, whereas the overloads below take startRow and rowLimit and return a
        /// SearchResult.
        /// </summary>
        IEnumerable<IDictionary<string, object>> GetPersonsByQuery(string query, int count, string sourceId, IEnumerable<string> properties, ClientContext clientContext);
        SearchResult GetPersonsByQuery(string query, int startRow, int rowLimit, string sourceId, IEnumerable<string> selectProperties, ClientContext clientContext);
        /// <summary>
        /// Differs from the overload above only by the list of SearchOrder sort properties.
        /// </summary>
        SearchResult GetPersonsByQuery(string query, int startRow, int rowLimit, string sourceId, IEnumerable<string> selectProperties, ClientContext clientContext, List<SearchOrder> sortProperties);
        SearchResult GetPersonsByQueryTrial(string query, int startRow, int rowLimit, string sourceId, IEnumerable<string> selectProperties, ClientContext clientContext, List<SearchOrder> sortProperties);
        IEnumerable<IDictionary<string, object>> GetEmployees(string query, List<string> properties, ClientContext clientContext, int days, int numUsers, string field);
        List<MeldeviaUser> GetUsers(string[] loginNames, string spHostUrl);
        /// <summary>
        /// The extra selectedFields array names the user fields to return.
        /// </summary>
        List<SearchManager.MeldeviaUserFieldSelected> GetUsersCutomFieldSelect(string[] loginNames, string spHostUrl, string[] selectedFields);
        /// <summary>
        /// Turns a date string into a DateTime.
        /// </summary>
        DateTime ParseDate(string date);
    }
}
