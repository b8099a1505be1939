/*
 * Runs SharePoint keyword searches through the client object model and turns the result tables
 * into row dictionaries, paged result sets or user objects. Each public method builds a
 * KeywordQuery on the caller's or a factory-made ClientContext, then sets select properties,
 * sorting and a result source. It queues the query on a SearchExecutor and reads the rows only
 * after ExecuteQueryRetry has run on that context. People searches go from GetPersonsByQuery to
 * GetPersonsByQueryTrial, which applies configuration, phone-number rewriting and reordering
 * rules. User lookups split login names into batches of 50 OR-joined UserName terms. The only
 * shared state is the injected managers and two fixed result source IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using Briretro.BLL.Factories;
using Briretro.BLL.Objects;
using Briretro.BLL.Objects.Search;

namespace Briretro.BLL.Managers
{
    public class SearchManager : ISearchManager
	{
		private readonly ICacheManager _cacheManager;
		private readonly ISharepointContextFactory _sharepointContextFactory;
		private readonly IConfigurationManager _configurationManager;

		/// <summary>
		/// Result source used for people searches when no valid source ID is given, and always used
		/// by GetEmployees and both user lookups.
		/// </summary>
		private string LocalPeopleResultsSourceId
		{
			get { return "b09a7990-05ea-4af9-81ef-edfab16c4e31"; }
		}

		/// <summary>
		/// Result source used by GetCorporateNews only when the resultSource argument does not
		/// parse as a Guid.
		/// </summary>
		private string LocalSharepointSourceId
		{
			get { return "8413cd39-2156-4e00-b54d-11efd9abdb89"; }
		}

		public SearchManager(ICacheManager cacheManager, ISharepointContextFactory sharepointContextFactory, IConfigurationManager configurationManager)
		{
			_cacheManager = cacheManager;
			_sharepointContextFactory = sharepointContextFactory;
			_configurationManager = configurationManager;
		}

		/// <summary>
		/// Overload that keeps duplicate trimming on.
		/// </summary>
		public IEnumerable<IDictionary<string, object>> GetAllResultsByQuery(string query, List<string> properties, ClientContext clientContext, int startRow, int rowLimit)
		{
			return GetAllResultsByQuery(query, properties, clientContext, startRow, rowLimit, true);
		}

		/// <summary>
		/// Fetches every page of a query by recursion: each call reads one page and, if more rows
		/// remain, calls itself at the next start row. With TotalRows 1200 and rowLimit 500, calls
		/// start at 0, 500 and 1000 and stop after 200 rows, because 1200 is not greater than 1000
		/// + 200.
		/// </summary>
		public IEnumerable<IDictionary<string, object>> GetAllResultsByQuery(string query, List<string> properties, ClientContext clientContext, int startRow, int rowLimit, bool trimDuplicates)
		{
			var resultList = new List<IDictionary<string, object>>();
			var keywordQuery = new KeywordQuery(clientContext)
			{
				QueryText = query,
				RowLimit = rowLimit,
				StartRow = startRow,
				TrimDuplicates = trimDuplicates
			};
			foreach (var property in properties)
			{
				keywordQuery.SelectProperties.Add(property);                
			}
			var searchExecutor = new SearchExecutor(clientContext);
			var queryResults = searchExecutor.ExecuteQuery(keywordQuery);
			// The results in queryResults are filled only when the context executes, so Value must
			// not be read before this call.
			clientContext.ExecuteQueryRetry();
			var queryResult = queryResults.Value[0];
			resultList.AddRange(queryResult.ResultRows);

			// The RowCount > 0 check stops the recursion if a page comes back empty even though
			// TotalRows says more rows exist.
			if (queryResult.RowCount > 0 && queryResult.TotalRows > startRow + queryResult.RowCount)
			{
				resultList.AddRange(GetAllResultsByQuery(query, properties, clientContext, startRow + queryResult.RowCount, rowLimit, trimDuplicates));
			}
			return resultList;
		}

		/// <summary>
		/// Reads one page with no duplicate trimming and no source ID, so the server's default
		/// result source applies.
		/// </summary>
		public IEnumerable<IDictionary<string, object>> GetByQuery(string query, List<string> properties, ClientContext clientContext, int startRow, int rowLimit)
		{
			var keywordQuery = new KeywordQuery(clientContext)
			{
				QueryText = query,
				RowLimit = rowLimit,
				StartRow = startRow,
				TrimDuplicates = false
			};
			foreach (var property in properties)
			{
				keywordQuery.SelectProperties.Add(property);
			}
			var searchExecutor = new SearchExecutor(clientContext);
			var queryResults = searchExecutor.ExecuteQuery(keywordQuery);
			clientContext.ExecuteQueryRetry();
			return queryResults.Value[0].ResultRows;
		}

		/// <summary>
		/// The row limit is fixed at 500 with no paging, and the rows are sorted by orderProperty
		/// with the newest first.
		/// </summary>
		public IEnumerable<IDictionary<string, object>> GetEditorPages(string query, List<string> properties, string orderProperty, ClientContext clientContext, string resultSource)
		{
			var keywordQuery = new KeywordQuery(clientContext)
			{
				QueryText = query,
				RowLimit = 500,
				StartRow = 0,
				TrimDuplicates = false
			};
			keywordQuery.SortList.Add(orderProperty, SortDirection.Descending);

			Guid sourceId;
			// If resultSource is not a Guid, SourceId is left unset and the default source is
			// searched.
			if(Guid.TryParse(resultSource, out sourceId))
			{
				keywordQuery.SourceId = sourceId;
			}

			foreach (var property in properties)
			{
				keywordQuery.SelectProperties.Add(property);
			}
			var searchExecutor = new SearchExecutor(clientContext);
			var queryResults = searchExecutor.ExecuteQuery(keywordQuery);
			clientContext.ExecuteQueryRetry();
			return queryResults.Value[0].ResultRows;
		}

		public IEnumerable<IDictionary<string, object>> GetCorporateNews(string query, int count, List<string> properties, string orderProperty, bool ascending, SearchCachingType cachingType, string resultSource, ClientContext clientContext)
		{
			var keywordQuery = new KeywordQuery(clientContext)
			{
				QueryText = query,
				RowLimit = count,
				TrimDuplicates = false
			};
			keywordQuery.SortList.Add(orderProperty, ascending ? SortDirection.Ascending : SortDirection.Descending);

			// Only GroupCaching adds the RestrictToGroups query property; other caching types send
			// the query without it.
			if (cachingType == SearchCachingType.GroupCaching)
			{
				var property = new QueryPropertyValue { StrVal = "c:0(.s|true", QueryPropertyValueTypeIndex = 1 };
				keywordQuery.Properties.SetQueryPropertyValue("RestrictToGroups", property);
			}

			Guid sourceId;
			if (Guid.TryParse(resultSource, out sourceId))
			{
				keywordQuery.SourceId = sourceId;
			}
			else
			{
				keywordQuery.SourceId = new Guid(LocalSharepointSourceId);
			}

			foreach (var property in properties)
			{
				keywordQuery.SelectProperties.Add(property);
			}
			var searchExecutor = new SearchExecutor(clientContext);
			var queryResults = searchExecutor.ExecuteQuery(keywordQuery);
			clientContext.ExecuteQueryRetry();
			return queryResults.Value[0].ResultRows;
		}

		/// <summary>
		/// Unlike the other searches, a malformed sourceId throws from new Guid before the try
		/// block, while failures during execution return null instead of rows.
		/// </summary>
		public IEnumerable<IDictionary<string, object>> GetBirthdays(string query, string sourceId, string orderProperty, List<string> properties, ClientContext clientContext)
		{
			var keywordQuery = new KeywordQuery(clientContext)
			{
				QueryText = query
			};
			keywordQuery.SortList.Add(orderProperty, SortDirection.Ascending);
			keywordQuery.SourceId = new Guid(sourceId);
			// RestrictToGroups is always set here, regardless of any caching setting.
			var property = new QueryPropertyValue { StrVal = "c:0(.s|true", QueryPropertyValueTypeIndex = 1 };
			keywordQuery.Properties.SetQueryPropertyValue("RestrictToGroups", property);
			foreach (var selectProperty in properties)
			{
				keywordQuery.SelectProperties.Add(selectProperty);
			}
			try
			{
				var searchExecutor = new SearchExecutor(clientContext);
				var queryResults = searchExecutor.ExecuteQuery(keywordQuery);
				clientContext.ExecuteQueryRetry();
				return queryResults.Value[0].ResultRows;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Convenience overload that starts at row 0 and returns only the rows, dropping the total
		/// count.
		/// </summary>
		public IEnumerable<IDictionary<string, object>> GetPersonsByQuery(string query, int count, string sourceId, IEnumerable<string> properties, ClientContext clientContext)
		{
			return GetPersonsByQuery(query, 0, count, sourceId, properties, clientContext).ResultRows;
		}

		public SearchResult GetPersonsByQuery(string query, int startRow, int rowLimit, string sourceId, IEnumerable<string> selectProperties, ClientContext clientContext)
		{
			return GetPersonsByQuery(query, startRow, rowLimit, sourceId, selectProperties, clientContext, new List<SearchOrder>());
		}

		/// <summary>
		/// Queries already holding " AND " get a single attempt. Any other query that fails with an
		/// exception is retried once with its words joined by AND, so "anna berg" becomes "anna AND
		/// berg". An exception from the retry propagates to the caller.
		/// </summary>
		public SearchResult GetPersonsByQuery(string query, int startRow, int rowLimit, string sourceId, IEnumerable<string> selectProperties, ClientContext clientContext, List<SearchOrder> sortProperties)
		{
			if(query.Contains(" AND "))
			{
				return GetPersonsByQueryTrial(query, startRow, rowLimit, sourceId, selectProperties, clientContext, sortProperties);
			}
			try
			{
				return GetPersonsByQueryTrial(query, startRow, rowLimit, sourceId, selectProperties, clientContext, sortProperties);
			}
			catch (Exception)
			{
				return GetPersonsByQueryTrial(AlternativeQuery(query), startRow, rowLimit, sourceId, selectProperties, clientContext, sortProperties);
			}
		}

		public SearchResult GetPersonsByQueryTrial(string query, int startRow, int rowLimit, string sourceId, IEnumerable<string> selectProperties, ClientContext clientContext, List<SearchOrder> sortProperties)
		{
			// An empty query becomes a default query that excludes several service and app
			// accounts from the people results.
			if (query == "")
			{
				query = " -accountname:spofrm -accountname:spoapp -accountname:spocrawler -accountname:spocrwl -accountname:\"app@sharepoint\"  -PreferredName:\"Foreign Principal\"";
			}

			// External users are allowed unless configured otherwise. bool.Parse accepts only
			// "true" or "false" (any case) and throws on other config text.
			bool allowExternalUsers = true;
			var allowExternalUsersConfig = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/UDPPermissions/AllowExternalUsers");
			if (allowExternalUsersConfig != null)
			{
				allowExternalUsers = bool.Parse(allowExternalUsersConfig.Value);
			}

			// The address-list setting is read only when external users are allowed. When it is
			// set, people flagged SPS-HideFromAddressLists are excluded from the query text.
			bool hideFromAddressList = false;
			if (allowExternalUsers)
			{
				var addressListConfig = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/UDPPermissions/AllowExternalUsersShowInAddressListOnly");
				if (addressListConfig != null)
				{
					hideFromAddressList = bool.Parse(addressListConfig.Value);
				}
			}

			var keywordQuery = new KeywordQuery(clientContext)
			{
				QueryText = AdjustForPhoneNumberSearch(query) + (hideFromAddressList ? " -\"SPS-HideFromAddressLists\":1" : ""),
				StartRow = startRow,
				RowLimit = rowLimit
			};

			// With external users disallowed, results are refined to SPS-UserType 0 instead of
			// changing the query text.
			if (!allowExternalUsers)
			{
				keywordQuery.RefinementFilters.Add("SPS-UserType:0");
			}

			keywordQuery.TrimDuplicates = false;

			// A "$_NoReorderingRules" entry in selectProperties turns off both query rules and the
			// extra reordering rules below.
			if (selectProperties == null || !selectProperties.Contains("$_NoReorderingRules"))
			{
				keywordQuery.EnableQueryRules = true;

				//Extra reordering rules, specifically for first name search
				var wildcardMatch = new Regex(@"([^\d\W]|\s)+\*");
				// Only the first regex match is used: a run of letters and whitespace ending in
				// '*'. For "ann marie*" the match splits into "ann" and "marie*", and each becomes
				// "ann*" or "marie*" with boosts 1000, 250 and 5.
				foreach (var term in wildcardMatch.Match(query).Value.Replace(" AND ", "").Split())
				{
					if (term.Length > 0)
					{
						// TrimEnd then append ensures exactly one trailing '*', whether or not the
						// term had one.
						var decoratedTerm = term.TrimEnd('*') + "*";
						keywordQuery.ReorderingRules.Add(ReorderingRuleMatchType.ResultHasSpecificPropertyValue, decoratedTerm, 1000);
						keywordQuery.ReorderingRules.Add(ReorderingRuleMatchType.ResultContainsWord, decoratedTerm, 250);
						keywordQuery.ReorderingRules.Add(ReorderingRuleMatchType.ResultContainsKeyword, decoratedTerm, 5);
					}
				}
			}

			Guid resultSourceId;
			if (Guid.TryParse(sourceId, out resultSourceId))
			{
				keywordQuery.SourceId = resultSourceId;
			}
			else
			{
				keywordQuery.SourceId = new Guid(LocalPeopleResultsSourceId);
			}

			// Entries beginning with "$_" are control flags for this method and are never sent as
			// select properties; null or empty names are skipped too.
			foreach (var property in selectProperties ?? Enumerable.Empty<string>())
			{
				if (!string.IsNullOrEmpty(property) && !property.StartsWith("$_"))
				{
					keywordQuery.SelectProperties.Add(property);
				}
			}

			if (sortProperties != null)
			{
				foreach (var sortProperty in sortProperties)
				{
					keywordQuery.SortList.Add(sortProperty.Property, sortProperty.Direction == OrderDirection.Asc ? SortDirection.Ascending : SortDirection.Descending);
				}
			}

			var searchExecutor = new SearchExecutor(clientContext);
			var queryResults = searchExecutor.ExecuteQuery(keywordQuery);
			clientContext.ExecuteQueryRetry();
			// The RelevantResults table is picked by type rather than by index. If it is absent,
			// an empty SearchResult is returned instead of throwing.
			var queryResult =
				queryResults.Value.FirstOrDefault(x => x.TableType == KnownTableTypes.RelevantResults);
			if (queryResult == null)
			{
				return new SearchResult();
			}
			return new SearchResult()
			{
				ResultRows = queryResult.ResultRows,
				TotalRows = queryResult.TotalRows
			};
		}

		/// <summary>
		/// Queries with AND, OR or a property colon are left alone. Otherwise a digit run is quoted
		/// and wildcarded: "12 34 56*" matches, the trailing '*' is trimmed, and the replacement
		/// yields "\"12 34 56*\"". The match needs at least three characters, starting with '+' or
		/// a digit.
		/// </summary>
		private string AdjustForPhoneNumberSearch(string query)
		{
			if (query.Contains(" AND ") || query.Contains(" OR ") || query.Contains(":"))
			{
				return query;
			}
			var rx = new Regex(@"((\s|^)(?:\+|\d)[\d\s\-]*\d[^a-zA-Z](\s|$))");
			if (rx.IsMatch(query))
			{
				return rx.Replace(query.TrimEnd('*'), "\"$&*\"");
			}
			return query;
		}

		/// <summary>
		/// String.Split() with no arguments splits on any whitespace character.
		/// </summary>
		private string AlternativeQuery(string queryText)
		{
			var queryElements = queryText.Split();
			return string.Join(" AND ", queryElements);
		}

		/// <summary>
		/// Searches people whose date field lies within days before and after the current local
		/// time. The range is written as field=Y-M-D..Y-M-D without zero padding. It is ANDed onto
		/// any given query, and results are sorted by that field in descending order.
		/// </summary>
		public IEnumerable<IDictionary<string, object>> GetEmployees(string query, List<string> properties, ClientContext clientContext, int days, int numUsers, string field)
		{
			var keywordQuery = new KeywordQuery(clientContext)
			{
				SourceId = new Guid(LocalPeopleResultsSourceId),
				RowLimit = numUsers,
				StartRow = 0,
				TrimDuplicates = false,
				EnableQueryRules = false
			};
			foreach (var property in properties)
			{
				keywordQuery.SelectProperties.Add(property);
			}
			var now = System.DateTime.Now;

			var daysFromNow = now.AddDays(days);
			var daysUntilNow = now.AddDays(-days);
			var daysQuery = field + "=" + daysUntilNow.Year + "-" + daysUntilNow.Month + "-" + daysUntilNow.Day
							+  ".." + daysFromNow.Year +  "-" + daysFromNow.Month + "-" + daysFromNow.Day;

			if (string.IsNullOrEmpty(query))
			{
				query = daysQuery;
			}
			else
			{
				query += " AND (" + daysQuery + ")";
			}

			keywordQuery.SortList.Add(field, SortDirection.Descending);
			keywordQuery.QueryText = query;
			var searchExecutor = new SearchExecutor(clientContext);
			var queryResults = searchExecutor.ExecuteQuery(keywordQuery);
			clientContext.ExecuteQueryRetry();
			return queryResults.Value[0].ResultRows;
		}

		/// <summary>
		/// The batched lookup runs inside the cache manager with the Intermediate duration, the
		/// label "GetUsersByLoginNames" and the comma-joined login names. Reordering the same names
		/// therefore yields a different string.
		/// </summary>
		public List<MeldeviaUser> GetUsers(string[] loginNames, string spHostUrl)
		{
			return _cacheManager.ExecuteCached(() =>
			{
				var users = new List<MeldeviaUser>();
				var clientContext = _sharepointContextFactory.GetClientContext(spHostUrl);


				// Batch count is the ceiling of names / 50. For 120 names, 120 % 50 is 20, so 2 +
				// 1 = 3 calls cover 50, 50 and 20 names. An empty array makes no calls and returns
				// an empty list.
				int maxUsersPerCall = 50;
				int numberOfTimesToCall;
				if ((loginNames.Length % maxUsersPerCall) == 0)
				{
					numberOfTimesToCall = (loginNames.Length / maxUsersPerCall); // Integer Division. 52 / 20 == 2;
				}
				else
				{
					numberOfTimesToCall = (loginNames.Length / maxUsersPerCall) + 1;
				}
				var userArray = loginNames.ToList();
				var numberOfUsersLeft = userArray.Count;

				for (int i = 0; i < numberOfTimesToCall; i++)
				{
					List<string> splitUsers;
					// numberOfUsersLeft tracks the unread tail, so the last GetRange takes exactly
					// the remaining names and never reads past the list end.
					if (numberOfUsersLeft >= maxUsersPerCall)
					{
						splitUsers = userArray.GetRange((i * maxUsersPerCall), maxUsersPerCall);
						numberOfUsersLeft = numberOfUsersLeft - maxUsersPerCall;
					}
					else
					{
						splitUsers = userArray.GetRange((i * maxUsersPerCall), numberOfUsersLeft);
						numberOfUsersLeft = numberOfUsersLeft - numberOfUsersLeft;
					}

					string separator = string.Empty;
					string queryText = string.Empty;
					// Builds "UserName:a OR UserName:b ..." so that one search covers the whole
					// batch.
					foreach (var login in splitUsers)
					{
						queryText = queryText + separator + "UserName:" + login;
						separator = " OR ";
					}

					var keywordQuery = new KeywordQuery(clientContext)
					{
						QueryText = queryText,
						TrimDuplicates = false,
						EnableQueryRules = true
					};

					keywordQuery.SelectProperties.Add("PreferredName");
					keywordQuery.SelectProperties.Add("AccountName");
					keywordQuery.SelectProperties.Add("Path");
					keywordQuery.SelectProperties.Add("PictureURL");
					keywordQuery.SelectProperties.Add("WorkEmail");
					keywordQuery.SelectProperties.Add("Department");
					keywordQuery.SelectProperties.Add("WorkPhone");
					keywordQuery.SelectProperties.Add("Location");
					keywordQuery.SourceId = new Guid(LocalPeopleResultsSourceId);

					var searchExecutor = new SearchExecutor(clientContext);
					var queryResults = searchExecutor.ExecuteQuery(keywordQuery);
					clientContext.ExecuteQueryRetry();
					var queryResult =
						queryResults.Value.FirstOrDefault(x => x.TableType == KnownTableTypes.RelevantResults);
					if (queryResult != null)
					{
						foreach (var resultRow in queryResult.ResultRows)
						{
							// The indexer throws if a row lacks a requested property, unlike the
							// TryGetValue lookup in GetUsersCutomFieldSelect.
							var accountName = resultRow["AccountName"] as string;
							users.Add(new MeldeviaUser()
							{
								Name = resultRow["PreferredName"] as string,
								AccountName = accountName,
								PublicUrl = resultRow["Path"] as string,
								PictureURL = resultRow["PictureURL"] as string,
								Email = resultRow["WorkEmail"] as string,
								Department = resultRow["Department"] as string,
								Phone = resultRow["WorkPhone"] as string,
								Location = resultRow["Location"] as string
							});
						}
					}
				}

				// Rows come back in search order, not input order, and names with no match are
				// simply absent, so the list is sorted by display name.
				return users.OrderBy(e => e.Name).ToList();
			}, CacheDuration.Intermediate, "GetUsersByLoginNames", string.Join(", ", loginNames));
		}

		/// <summary>
		/// Same batching as GetUsers but without caching. The caller chooses the select properties,
		/// and any returned property outside the fixed set is kept in AdditionalFields.
		/// </summary>
		public List<MeldeviaUserFieldSelected> GetUsersCutomFieldSelect(string[] loginNames, string spHostUrl, string[] selectedFields)
		{
			var users = new List<MeldeviaUserFieldSelected>();
			var clientContext = _sharepointContextFactory.GetClientContext(spHostUrl);


			int maxUsersPerCall = 50;
			int numberOfTimesToCall;
			if ((loginNames.Length % maxUsersPerCall) == 0)
			{
				numberOfTimesToCall = (loginNames.Length / maxUsersPerCall); // Integer Division. 52 / 20 == 2;
			}
			else
			{
				numberOfTimesToCall = (loginNames.Length / maxUsersPerCall) + 1;
			}
			var userArray = loginNames.ToList();
			var numberOfUsersLeft = userArray.Count;

			for (int i = 0; i < numberOfTimesToCall; i++)
			{
				List<string> splitUsers;
				if (numberOfUsersLeft >= maxUsersPerCall)
				{
					splitUsers = userArray.GetRange((i * maxUsersPerCall), maxUsersPerCall);
					numberOfUsersLeft = numberOfUsersLeft - maxUsersPerCall;
				}
				else
				{
					splitUsers = userArray.GetRange((i * maxUsersPerCall), numberOfUsersLeft);
					numberOfUsersLeft = numberOfUsersLeft - numberOfUsersLeft;
				}

				string separator = string.Empty;
				string queryText = string.Empty;
				foreach (var login in splitUsers)
				{
					queryText = queryText + separator + "UserName:" + login;
					separator = " OR ";
				}
				var keywordQuery = new KeywordQuery(clientContext)
				{
					QueryText = queryText,
					TrimDuplicates = false,
					EnableQueryRules = true
				};
				foreach (var item in selectedFields)
				{
                    keywordQuery.SelectProperties.Add(item);
                }
				keywordQuery.SourceId = new Guid(LocalPeopleResultsSourceId);

				var searchExecutor = new SearchExecutor(clientContext);
				var queryResults = searchExecutor.ExecuteQuery(keywordQuery);
				clientContext.ExecuteQueryRetry();
				var queryResult =
					queryResults.Value.FirstOrDefault(x => x.TableType == KnownTableTypes.RelevantResults);
				if (queryResult != null)
				{
					foreach (var resultRow in queryResult.ResultRows)
					{
						var accountName = TryGetValue(resultRow, "AccountName");
                        users.Add(new MeldeviaUserFieldSelected()
                        {
                            Name = TryGetValue(resultRow, "PreferredName"),
                            AccountName = accountName,
                            PublicUrl = TryGetValue(resultRow, "Path"),
                            PictureURL = TryGetValue(resultRow, "PictureURL"),
                            Email = TryGetValue(resultRow, "WorkEmail"),
                            Department = TryGetValue(resultRow, "Department"),
                            Phone = TryGetValue(resultRow, "WorkPhone"),
                            Location = TryGetValue(resultRow, "Location"),
                            AdditionalFields = GetDynamicFields(resultRow)
                        });
					}
				}
			}

			return users.OrderBy(e => e.Name).ToList();
		}

		/// <summary>
		/// Returns null for a missing key or null value; otherwise returns the value's ToString(),
		/// so non-string properties become text.
		/// </summary>
		private string TryGetValue(IDictionary<string, object> dictionary, string key)
		{
			object value;
			return dictionary.TryGetValue(key, out value) && value != null ? value.ToString() : null;
		}

		/// <summary>
		/// Collects every non-null row value whose key is not one of the eight properties mapped to
		/// fixed fields.
		/// </summary>
		private Dictionary<string, object> GetDynamicFields(IDictionary<string, object> resultRow)
		{
			var knownFields = new HashSet<string>
			{
				"PreferredName", "AccountName", "Path", "PictureURL", "WorkEmail", "Department", "WorkPhone", "Location"
			};

			var additionalFields = new Dictionary<string, object>();
			foreach (var key in resultRow.Keys)
			{
				if (!knownFields.Contains(key) && resultRow[key] != null)
				{
					additionalFields[key] = resultRow[key];
				}
			}
			return additionalFields;
		}

		/// <summary>
		/// User record whose extra search properties live in a dictionary that starts empty, so the
		/// helpers never meet a null dictionary unless it is replaced.
		/// </summary>
		public class MeldeviaUserFieldSelected
		{
			public string AccountName { get; set; }
			public string Name { get; set; }
			public string PictureURL { get; set; }
			public string PublicUrl { get; set; }
			public string Email { get; set; }
			public string Phone { get; set; }
			public string Department { get; set; }
			public string Location { get; set; }
			public string JobTitle { get; set; }

			public Dictionary<string, object> AdditionalFields { get; set; } = new Dictionary<string, object>();

			/// <summary>
			/// Adding an existing key overwrites its value rather than throwing.
			/// </summary>
			public void AddField(string key, object value)
			{
				AdditionalFields[key] = value;
			}

			/// <summary>
			/// Returns null when the key is absent.
			/// </summary>
			public object GetField(string key)
			{
				AdditionalFields.TryGetValue(key, out var value);
				return value;
			}

			public bool HasField(string key)
			{
				return AdditionalFields.ContainsKey(key);
			}
        }
		public DateTime ParseDate(string date)
		{
			//Seemingly different patterns in https://github.com/SharePoint/PnP-Sites-Core/blob/master/Core/OfficeDevPnP.Core/Utilities/DateTimeUtility.cs
			var msFormatRegex = new Regex(@"\d\d?/\d\d?/\d{4} \d\d:\d\d:\d\d [AP]M");
			// Strings containing the M/d/yyyy hh:mm:ss AM/PM shape are parsed exactly with the
			// invariant culture. All other strings go to DateTime.Parse with the current culture.
			if(msFormatRegex.IsMatch(date))
			{
				return System.DateTime.ParseExact(date, "M/d/yyyy hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
			}
			return System.DateTime.Parse(date);
		}
    }
}
