/*
 * Serves manual pages stored in SharePoint: an A-to-Z list, must-read and relevant-for lists built
 * from SharePoint search, per-page status (validity, responsible people, version history), read
 * tracking, and a compliance report as JSON or CSV. The list endpoints run a keyword query that
 * queryBuilder restricts to two content type families. They page through results 500 rows at a
 * time, and the must-read and relevant lists add a refinement filter over the current user's
 * groups, split into batches of 99. Most results go through the injected cache manager under keys
 * from getCacheKey, which start with the module name and usually end with the user's login, so
 * cached lists are per user. MarkAsRead removes the matching canmarkasread entry. Display
 * templates for the lists are read from the configuration XML on every uncached request.
 */
using Manual.Managers;
using Manual.Models;
using Manual.Objects;
using System;
using System.Collections.Generic;
using System.Data;
using System.Collections;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint.Client.Search.Query;
using System.Net.Http;
using System.Web.Http;
using System.Xml.Linq;
using Microsoft.SharePoint.Client;
using Briretro.BLL.Attributes;
using Briretro.BLL.Controllers;
using Briretro.BLL.Factories;
using Briretro.BLL.Managers;
using Briretro.BLL.Managers.Contracts;
using Briretro.BLL.Objects;
using Briretro.BLL.Exceptions;
using Briretro.BLL.Utilities;
using Briretro.DAL.EF.DAL;
using System.Xml.XPath;
using MeldeviaCommon = Briretro.BLL.Utilities.Utilities;
using Briretro.BLL.Extensions.SharePoint;
using System.Text;
using Category = Briretro.DAL.EF.DAL.Category;
using System.Diagnostics;

namespace Manual.Controllers
{
    /// <summary>
    /// Every action sits under the api/meldevia/manual prefix; the services below come in through
    /// the constructor and are kept in read-only fields.
    /// </summary>
    [RoutePrefix("api/meldevia/manual")]
    public class ManualController : ApiController
    {
        private readonly ICacheManager _cacheManager;
        private readonly ILogger _logger;
        private readonly ProfilePictureManager _profilePictureManager;
        private readonly ManualPagesManager _manualManager;
        private readonly IRightsManager _rightsManager;
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly IUserInfo _userInfo;
        private readonly IConfigurationManager _configurationManager;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ITranslationManager _translationManager;
        private readonly IPrincipalManager _principalManager;
        /// <summary>
        /// Starts every key built by getCacheKey, is the module passed to ClearModuleCache, and
        /// tags the error log entries written by the must-read and relevant loops.
        /// </summary>
        private readonly string moduleName = "Manual";
        /// <summary>
        /// One hour; the custom cache lifetime for the A-to-Z result, the must-read search rows and
        /// the relevant-pages result.
        /// </summary>
        private readonly TimeSpan searchResultCacheTime = new TimeSpan(1, 0, 0);

        /// <summary>
        /// Stores each injected service as given; the two manager classes for pictures and pages
        /// are taken as concrete types, the rest as interfaces.
        /// </summary>
        public ManualController(ISharepointContextFactory sharepointContextFactory, ICacheManager cacheManager, IUserInfo userInfo, IRightsManager rightsManager, ManualPagesManager manualManager, ILogger logger, ProfilePictureManager profilePictureManager, IConfigurationManager configurationManager, ITranslationManager translationManager, IPrincipalManager principalManager, IAppSettingsManager appSettingsManager)
        {
            _sharepointContextFactory = sharepointContextFactory;
            _cacheManager = cacheManager;
            _userInfo = userInfo;
            _rightsManager = rightsManager;
            _manualManager = manualManager;
            _logger = logger;
            _profilePictureManager = profilePictureManager;
            _configurationManager = configurationManager;
            _translationManager = translationManager;
            _principalManager = principalManager;
            _appSettingsManager = appSettingsManager;
        }

        /// <summary>
        /// Answers whether the current user may mark this page version as read, cached per user and
        /// page version with the intermediate duration. The version only separates cache entries
        /// and is not passed to the manager. MarkAsRead builds the same key and removes it, so the
        /// next call after marking recomputes.
        /// </summary>
        [HttpGet]
        [Route("canmarkasread/{pageListId}/{pageId}/{pageVersion}")]
        public object CanMarkAsRead(string pageListId, string pageId, string pageVersion, string webServerRelativeUrl, string SPHostUrl)
        {
            // Example: list L, page 7, version 3.0 and login user1 give the key
            // Manual_canmarkasread:L_7_3.0user1.
            string cacheKey = getCacheKey("canmarkasread", pageListId + "_" + pageId + "_" + pageVersion, _userInfo);

            // The app-only context is created before the cache lookup, so it is created even when
            // a cached value is returned.
            var context = _sharepointContextFactory.GetAppOnlyClientContext();

            return _cacheManager.ExecuteCached(() =>
            {
                return _manualManager.CanMarkAsRead(context, pageListId, pageId, webServerRelativeUrl, SPHostUrl);
            }, CacheDuration.Intermediate, cacheKey);

        }

        /// <summary>
        /// Returns the manual pages found by search, minus expired ones, sorted by title and
        /// reduced to one entry per path, with the display templates attached. The whole result is
        /// cached per user, site, result source and extra properties for searchResultCacheTime.
        /// </summary>
        [Route("atoz")]
        public AtoZ GetAtoZPages(string SPHostUrl, string siteUrl, string resultSource = "", string selectedProps = "")
        {
            // Commas in selectedProps become underscores, so the key changes with the extra
            // properties requested.
            string cacheKey = getCacheKey("azpages", siteUrl + "_" + resultSource + "_" + selectedProps.Replace(',', '_'), _userInfo);

              // An empty selectedProps gives no extra search properties; otherwise each
              // comma-separated name is requested unless it is already one of the fixed
              // properties.
              List<string> additionalProps = string.IsNullOrEmpty(selectedProps) ? new List<string>() : selectedProps.Split(',').ToList();

            return _cacheManager.ExecuteCached(() =>
            {
                float pageVersion;
                AtoZ result = new AtoZ();
                var rows = new List<Dictionary<string, object>>();

                // Starts at row 0 with an empty accumulator; the search recurses in 500-row pages
                // until every row is collected.
                var searchResult = SearchForAToZPages(0, rows, siteUrl, resultSource, additionalProps);

                foreach (var row in searchResult)
                {
                    // Stays 0 when W365ValidTo is missing, null or unparsable, so such pages are
                    // always kept.
                    int isExpired = 0;
                    if (row.ContainsKey("W365ValidTo") && row["W365ValidTo"] != null)
                    {
                        DateTime validTo;
                        // Only the text before the first semicolon is parsed. The time is
                        // converted to local time and compared with today's midnight: Compare
                        // gives 1 only when today is later, so a page valid until any time today
                        // is kept and one valid until yesterday is dropped.
                        if (DateTime.TryParse(row["W365ValidTo"].ToString().Split(';')[0], out validTo))
                        {
                            validTo = validTo.ToLocalTime();
                            isExpired = DateTime.Compare(DateTime.Today, validTo);
                        }
                    }

                    if (isExpired <= 0)
                    {
                        // A missing or empty title becomes an empty string and other titles are
                        // trimmed, so leading spaces do not affect the sort.
                        string title = row["Title"] as string;
                        if (!string.IsNullOrEmpty(title))
                        {
                            title = title.Trim();
                        }
                        else
                        {
                            title = "";
                        }
                        string path = (string)row["Path"];
                        string webUrl = (string)row["SPWebUrl"];
                        // Hits that are a site or web rather than a page link to that web's
                        // welcome page; each such hit opens its own client context and runs its
                        // own query.
                        if ((string)row["contentclass"] == "STS_Web" || (string)row["contentclass"] == "STS_Site")
                        {
                            //This is a Site or a Web
                            using (var cc = _sharepointContextFactory.GetClientContext(webUrl))
                            {
                                var web = cc.Web;
                                cc.Load(web, w => w.Url, w => w.ServerRelativeUrl, w => w.WelcomePage);
                                cc.ExecuteQueryRetry();
                                // Example: a web whose welcome page is SitePages/Home.aspx gets a
                                // Path of the web URL followed by /SitePages/Home.aspx.
                                path = web.Url + "/" + web.WelcomePage;
                            }
                        }

                        // The raw search row goes along with the extracted values, so any extra
                        // selected properties are available on the page object.
                        result.ManualPages.Add(new ManualPage(title, path, webUrl, (string)row["UIVersionStringOWSTEXT"], (string)row["ModifiedOWSDATE"], row));
                    }
                }
                var comparer = GetUnicodeComparer();
                // Titles are compared through GetUnicodeWithSpecialCharsSortedCorrect. Equal
                // titles are ordered by page version parsed as a float, highest first, with an
                // unparsable version counting as 0.
                result.ManualPages = result.ManualPages.OrderBy(o => o.Title, comparer).ThenByDescending(o => float.TryParse(o.PageVersion, out pageVersion) ? pageVersion : 0).ToList();

                // GroupBy keeps groups in the order their first row appears and keeps rows inside
                // each group in source order, so each case-insensitive path keeps the copy that
                // sorted first. Example: two hits on the same path with versions 2.0 and 1.5 leave
                // only the 2.0 hit.
                result.ManualPages = result.ManualPages.GroupBy(p => p.Path.ToLower()).Select(p => p.First()).ToList();

                result.DisplayTemplates = GetDisplayTemplates();

                return result;
            }, CacheDuration.Custom(searchResultCacheTime), cacheKey);
        }
        [HttpGet]
        [System.Web.Http.Route("getPolicyContent")]
        public ManualContent GetPolicyContent(string webUrl, string pageUrl)
        {
            // Passes straight to the manager; nothing in this method caches the result.
            return _manualManager.GetPolicyContent(webUrl, pageUrl);
        }

        private Comparer<string> GetUnicodeComparer()
        {
            // Maps both strings through GetUnicodeWithSpecialCharsSortedCorrect, upper-casing them
            // by default, and compares the resulting digit strings ordinally.
            return Comparer<string>.Create((x, y) => String.Compare(GetUnicodeWithSpecialCharsSortedCorrect(x), GetUnicodeWithSpecialCharsSortedCorrect(y), StringComparison.Ordinal));
        }

        /// <summary>
        /// Reads the list display templates from the configuration XML. Each templates element
        /// gives a label and any number of columns elements, and each column has a name, a prop and
        /// four boolean flags.
        /// </summary>
        private List<DisplayTemplate> GetDisplayTemplates()
        {
            List<DisplayTemplate> result = new List<DisplayTemplate>();

            try
            {
                var displayTemplates = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElements("/Config/Manual/DisplayTemplates/templates");
                // When no templates are configured the result is an empty list, not null.
                if (displayTemplates.Count() == 0)
                {
                    return result;
                }
                foreach (var displayTemp in displayTemplates)
                {
                    var dt = new DisplayTemplate();
                    dt.label = displayTemp.XPathSelectElement("label").Value.ToString();
                    dt.columns = new List<DisplayTemplateColumn>();
                    foreach (var col in displayTemp.XPathSelectElements("columns"))
                    {
                        // Each flag is true only when its element text is exactly the lower-case
                        // word true, so True or 1 give false. A missing child element makes
                        // XPathSelectElement return null, and the Value access then throws into
                        // the catch below.
                        dt.columns.Add(new DisplayTemplateColumn()
                        {
                            name = col.XPathSelectElement("name").Value.ToString(),
                            prop = col.XPathSelectElement("prop").Value.ToString(),
                            show = col.XPathSelectElement("show").Value.ToString() == "true" ? true : false,
                            mandatory = col.XPathSelectElement("mandatory").Value.ToString() == "true" ? true : false,
                            canBeHidden = col.XPathSelectElement("canBeHidden").Value.ToString() == "true" ? true : false,
                            isPersonField = col.XPathSelectElement("isPersonField").Value.ToString() == "true" ? true : false
                        });
                    }

                    result.Add(dt);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any failure is logged and the templates built so far are returned, so a
                // malformed template ends the list at that point instead of failing the request.
                _logger.Error("Cannot read Policies and Procedures display templates configuration", ex);
                return result;
            }
        }

        /// <summary>
        /// Builds a sort key from text. It optionally upper-cases the text and writes each
        /// character's UTF-16 code as a decimal number left-padded with zeros to three digits. It
        /// then rewrites some three-digit groups, so that ordinal comparison orders characters by
        /// code except for the rewritten ones.
        /// </summary>
        private string GetUnicodeWithSpecialCharsSortedCorrect(string text, bool ignoreCase=true)
        {
            if (ignoreCase)
            {
                text = text.ToUpper();
            }
            // Example: a character with code 9 contributes 009 and one with code 120 contributes
            // 120, so two characters give a six-digit string.
            string unicode = text.Aggregate("", (current, ch) => current + ((int) ch).ToString().PadLeft(3, '0'));
            // The replacements run on the whole digit string in the order written. Each 065 first
            // becomes 064, then each 193 becomes 065, and those new 065 groups are not turned into
            // 064 again; finally each 197 becomes 217.
            return unicode.Replace("065", "064").Replace("193", "065").Replace("197", "217");
        }

        /// <summary>
        /// Returns the pages the current user must read and has not read at the page's current
        /// major version, sorted by title in the user's language. The search rows are cached inside
        /// SearchForMustReadPages, but the read filter runs on every call, so a page drops out as
        /// soon as it is marked read.
        /// </summary>
        [HttpGet]
        [Route("mustread")]
        public Mustread GetMustReadPages(string SPHostUrl, string siteUrl, string resultSource = "", string selectedProps = "")
        {
            var timeZoneNotInUseByPrincipal = false;
            // When the UseUserTimeZone setting parses as true, the second branch runs and
            // W365ValidTo keeps the value returned by search. A missing or unparsable setting
            // leaves the flag false and takes the first branch, which rewrites W365ValidTo in the
            // person's time zone.
            Boolean.TryParse(_appSettingsManager.GetAppSetting("UseUserTimeZone"), out timeZoneNotInUseByPrincipal);

            if (!timeZoneNotInUseByPrincipal)
            {
                // This context serves only the time zone calls and the final ExecuteQueryRetry;
                // the search opens its own contexts.
                using (var cc = _sharepointContextFactory.GetClientContext())
                {
                    var actions = new List<Action>();
                    var result = new Mustread();
                    var rows = new List<Dictionary<string, object>>();

                    var additionalProps = string.IsNullOrEmpty(selectedProps) ? new List<string>() : selectedProps.Split(',').ToList();

                    var searchResult = SearchForMustReadPages(0, rows, siteUrl, resultSource, additionalProps);
                    // A failed search yields null, and the request then returns an empty result
                    // without display templates.
                    if (searchResult == null)
                        return result;

                    // The read records are fetched once per request and then checked against every
                    // row.
                    var readPages = _manualManager.GetReadPages("");

                    foreach (var r in searchResult)
                    {
                        if (r.ContainsKey("W365ValidTo") && r["W365ValidTo"] != null)
                        {
                            var dateString = r["W365ValidTo"].ToString().Split(';')[0];

                            // The conversion is set up on the shared context, while the assignment
                            // to the row is queued in actions. It runs only after
                            // cc.ExecuteQueryRetry below, so newDate is read once the batched
                            // requests have executed.
                            var timeZone = cc.GetPersonTimeZone();
                            var newDate = timeZone.ParseDate(dateString);

                            actions.Add(() => { r["W365ValidTo"] = newDate.ToDateString(); });
                        }

                        var version = r["UIVersionStringOWSTEXT"].ToString();
                        // The major version is the number before the first dot, so 3.2 gives 3; a
                        // version label without a dot makes Substring throw, which ends the
                        // request.
                        var majorVersion = Convert.ToInt32(version.Substring(0, version.IndexOf('.')));
                        // A page counts as read when its UniqueId contains the record's PageId,
                        // ignoring case, and the record's version is at least the current major.
                        // Example: for a page at 3.2, a record at version 3 hides it, while a
                        // record at version 2 keeps it listed.
                        if (!readPages.Exists(page => r["UniqueId"].ToString().ToLower().Contains(page.PageId.ToLower()) && Convert.ToInt32(page.PageVersion) >= majorVersion))
                        {
                            try
                            {
                                // A row whose fields are not strings makes a cast throw; that row
                                // is logged and left out, and the remaining rows are still
                                // processed.
                                result.ManualPages.Add(new ManualPage((string) r["Title"], (string) r["Path"],
                                    (string) r["SPWebUrl"], (string) r["UIVersionStringOWSTEXT"],
                                    (string) r["ModifiedOWSDATE"], r));
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("MustRead: " + ex.Message, moduleName);
                            }
                        }
                    }

                    // Titles are sorted case-insensitively in the culture named by the current
                    // principal's LanguageTag.
                    var comparer = StringComparer.Create(
                        new CultureInfo(_principalManager.GetCurrentPrincipal().LanguageTag),
                        true);
                    result.ManualPages = result.ManualPages.OrderBy(o => o.Title, comparer).ToList();
                    result.DisplayTemplates = GetDisplayTemplates();
                    // Sends every queued time zone conversion in one round trip. The queued
                    // actions then copy the converted dates into the rows, after sorting and
                    // template loading have already run.
                    cc.ExecuteQueryRetry();

                    actions.ForEach(a => a.Invoke());

                    return result;
                }
            }
            else
            {
                // Same flow as the branch above without the time zone step, so W365ValidTo keeps
                // the value returned by search.
                var result = new Mustread();
                var rows = new List<Dictionary<string, object>>();

                var additionalProps = string.IsNullOrEmpty(selectedProps) ? new List<string>() : selectedProps.Split(',').ToList();

                var searchResult = SearchForMustReadPages(0, rows, siteUrl, resultSource, additionalProps);
                if (searchResult == null)
                    return result;

                var readPages = _manualManager.GetReadPages("");

                foreach (var r in searchResult)
                {
                    var version = r["UIVersionStringOWSTEXT"].ToString();
                    var majorVersion = Convert.ToInt32(version.Substring(0, version.IndexOf('.')));
                    if (!readPages.Exists(page => r["UniqueId"].ToString().ToLower().Contains(page.PageId.ToLower()) && Convert.ToInt32(page.PageVersion) >= majorVersion))
                    {
                        try
                        {
                            result.ManualPages.Add(new ManualPage((string)r["Title"], (string)r["Path"],
                                (string)r["SPWebUrl"], (string)r["UIVersionStringOWSTEXT"],
                                (string)r["ModifiedOWSDATE"], r));
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("MustRead: " + ex.Message, moduleName);
                        }
                    }
                }

                var comparer = StringComparer.Create(
                    new CultureInfo(_principalManager.GetCurrentPrincipal().LanguageTag),
                    true);
                result.ManualPages = result.ManualPages.OrderBy(o => o.Title, comparer).ToList();
                result.DisplayTemplates = GetDisplayTemplates();

                return result;
            }
        }

        /// <summary>
        /// Reports whether a page is past its W365_ManualValidTo date. Results for major versions
        /// are cached per list, page and version, shared by all users, until the next local
        /// midnight; other versions are read fresh each time.
        /// </summary>
        [HttpGet]
        [Route("pageactive/{pageListId}/{pageId}/{pageVersion}")]
        public Pageactive GetPageActive(string pageListId, string pageId, string pageVersion, string webServerRelativeUrl, string SPHostUrl)
        {
            // This key is built directly instead of through getCacheKey, so it has neither the
            // module prefix nor a login.
            var cacheKey = "manualpageactive" + pageListId + pageId + pageVersion;

            Func<Pageactive> Func = () =>
            {
                var result = new Pageactive();

                try
                {
                    using (var cc = _sharepointContextFactory.GetClientContext())
                    {

                        Web web;

                        // When webServerRelativeUrl occurs inside SPHostUrl, the context's own web
                        // is used; otherwise the web is opened from the site collection by its
                        // server-relative URL.
                        if (SPHostUrl.IndexOf(webServerRelativeUrl) == -1)
                        {
                            web = cc.Site.OpenWeb(webServerRelativeUrl);
                        }
                        else
                        {
                            web = cc.Web;
                        }
                        // pageListId must be a GUID string and pageId an item ID; a bad value
                        // throws here, ends in the catch below and returns the result as
                        // constructed.
                        var oItem = web.Lists.GetById(new Guid(pageListId)).GetItemById(pageId);
                        cc.Load(oItem, oItem1 => oItem1["W365_ManualValidTo"]);
                        cc.ExecuteQueryRetry();

                        if (oItem["W365_ManualValidTo"] != null)
                        {
                            var date = (DateTime)oItem["W365_ManualValidTo"];
                            // True only when today is later than the stored date; a page whose
                            // date falls on today, or that has no date, stays active.
                            result.IsNotActive = DateTime.Compare(DateTime.Today, date) > 0;
                        }

                    }

                    return result;
                }
                catch (Exception ex1)
                {
                    // Any error returns the result without IsNotActive being set here.
                    return result;
                }
            };

            // Example: version 3_0 becomes 3.0 and is cached; 3_1, null or current do not end in
            // .0 and are fetched on every call.
            if (!pageVersion.Replace("_", ".").EndsWith(".0")) //checking only by the major version
            {
                return Func();
            }
            // Example: a call at 22:30 stores the entry for 1 hour 30 minutes.
            return _cacheManager.ExecuteCached(Func, CacheDuration.Custom(DateTime.Today.AddDays(1) - DateTime.Now), cacheKey); // the flag may change at midnight
        }

        /// <summary>
        /// Returns the primary and secondary responsible users of a page and whether the contact is
        /// shown. Major versions are cached with the persistent duration per list, page and version
        /// for all users; other versions, null and current are read on each call.
        /// </summary>
        [HttpGet]
        [Route("pageresponsible/{pageListId}/{pageId}/{pageVersion}")]
        public Pageresponsible GetPageResponsible(string pageListId, string pageId, string pageVersion, string webServerRelativeUrl, string SPHostUrl)
        {
            var cacheKey = "manualpageresponsible" + pageListId + pageId + pageVersion;

            Func<Pageresponsible> Func = () =>
            {
                var result = new Pageresponsible();

                try
                {
                    using (var cc = _sharepointContextFactory.GetClientContext())
                    {
                        _logger.Info("Updating item.");
                        Stopwatch sw = Stopwatch.StartNew();
                        // A null context skips the lookup and returns the result as constructed.
                        if (cc != null)
                        {
                            Web web;

                            if (SPHostUrl.IndexOf(webServerRelativeUrl) == -1)
                            {
                                web = cc.Site.OpenWeb(webServerRelativeUrl);
                            }
                            else
                            {
                                web = cc.Web;
                            }
                            var oItem = web.Lists.GetById(new Guid(pageListId)).GetItemById(pageId);
                            // Only the three fields read below are loaded, all in one round trip.
                            cc.Load(oItem, oItem1 => oItem1["W365_ManualPrimaryResponsible"], oItem1 => oItem1["W365_HidePageContact"], oItem1 => oItem1["W365_ManualSecondaryResponsible"]);
                            cc.ExecuteQueryRetry();

                            if (oItem["W365_ManualPrimaryResponsible"] != null)
                            {
                                // Person fields are read as FieldUserValue, and the LookupId is
                                // resolved by the shared utility together with the profile picture
                                // manager.
                                var primaryUser = (FieldUserValue)oItem["W365_ManualPrimaryResponsible"];
                                result.PrimaryMeldeviaUser = MeldeviaCommon.GetWizdomuser(primaryUser.LookupId,
                                    cc, _profilePictureManager);

                            }

                            if (oItem["W365_ManualSecondaryResponsible"] != null)
                            {
                                var secondaryUser = (FieldUserValue)oItem["W365_ManualSecondaryResponsible"];
                                result.SecondaryMeldeviaUser = MeldeviaCommon.GetWizdomuser(secondaryUser.LookupId,
                                    cc, _profilePictureManager);
                            }

                            // The contact is shown when W365_HidePageContact is unset or false.
                            result.ShowPageresponsible = oItem["W365_HidePageContact"] == null || !(bool)oItem["W365_HidePageContact"];
                        }
                        sw.Stop();
                        // Logs how long the lookup and user resolution took.
                        _logger.Info("Timespan for updating the object: " + sw.Elapsed.Milliseconds);
                        
                    }
                    return result;
                }
                catch (Exception ex1)
                {
                    // Errors are swallowed, and any fields set before the failure are returned.
                    return result;
                }
            };

            if (!pageVersion.Replace("_", ".").EndsWith(".0") || pageVersion == "null" || pageVersion == "current") //checking only by the major version
            {
                return Func();
            }

            return _cacheManager.ExecuteCached(Func, CacheDuration.Persist, cacheKey);

        }


        /// <summary>
        /// Lists the current version and the stored history of a page's file. It also sets
        /// MajorVersionId to the ID of the version whose label is the current major number followed
        /// by .0.
        /// </summary>
        [HttpGet]
        [Route("pageversions/{pageListId}/{pageId}/{pageVersion}")]
        public PageVersions GetPageVersions(string pageListId, string pageId, string pageVersion, string webServerRelativeUrl,
            string SPHostUrl)
        {
            // Passing null for the user leaves the login out of the key, so all users share the
            // cached version list.
            var cacheKey = getCacheKey("pageversions", pageListId + pageId + pageVersion, null);

            Func<PageVersions> Func = () =>
                      {

                          var result = new PageVersions();

                          try
                          {
                              using (var cc = _sharepointContextFactory.GetClientContext())
                              {

                                  Web web;

                                  if (SPHostUrl.IndexOf(webServerRelativeUrl) == -1)
                                  {
                                      web = cc.Site.OpenWeb(webServerRelativeUrl);
                                  }
                                  else
                                  {
                                      web = cc.Web;
                                  }
                                  var file = web.Lists.GetById(new Guid(pageListId)).GetItemById(pageId).File;
                                  cc.Load(file, f => f.Versions, f => f.MajorVersion, f => f.MinorVersion, f => f.TimeLastModified);
                                  cc.ExecuteQueryRetry();


                                  var majorVersion = file.MajorVersion;
                                  var didFirst = false;

                                  // The current version always comes first with ID 0, labelled
                                  // major.minor and dated by the file's last modification.
                                  result.Versions.Add(new PageVersion(0, majorVersion + "." + file.MinorVersion, file.TimeLastModified));
                                  // When the current version is itself a major one, its ID 0 is
                                  // the major version and the history is not searched for one.
                                  if (file.MinorVersion == 0)
                                  {
                                      result.MajorVersionId = 0;
                                      didFirst = true;
                                  }

                                  // The history is walked from its last index to its first, and
                                  // each entry is added with its ID, label and creation time.
                                  for (int idx = file.Versions.Count - 1; idx >= 0; idx--)
                                  {
                                      FileVersion ver = file.Versions[idx];

                                      result.Versions.Add(new PageVersion(ver.ID, ver.VersionLabel,
                                          ver.Created));

                                      if (!didFirst)
                                      {
                                          // Matches a label whose number before the dot equals the
                                          // current major and whose number after it is 0. Example:
                                          // current 3.2 with history 1.0, 2.0, 3.0, 3.1 lists 3.2,
                                          // 3.1, 3.0, 2.0, 1.0 and sets MajorVersionId to the ID
                                          // of 3.0. With no matching label, MajorVersionId keeps
                                          // its constructed value.
                                          if (file.MajorVersion == Int16.Parse(ver.VersionLabel.Substring(0, ver.VersionLabel.IndexOf('.'))) && Int16.Parse(ver.VersionLabel.Substring(ver.VersionLabel.IndexOf('.') + 1)) == 0)
                                          {
                                              result.MajorVersionId = ver.ID;
                                          }
                                      }



                                  }
                              }
                              return result;
                          }
                          catch (Exception ex1)
                          {
                              // Errors return the versions collected up to the failure.
                              return result;
                          }
                      };

            // Only versions ending in .0 reach the cache; all others are read on every call.
            if (!pageVersion.Replace("_", ".").EndsWith(".0")) //checking only by the major version
            {
                return Func();
            }

            if (pageVersion == "null" || pageVersion == "current")
            {
                return _cacheManager.ExecuteCached(Func, CacheDuration.Short, cacheKey);
            }

            // Major versions are cached with the persistent duration, keyed by list, page and
            // version.
            return _cacheManager.ExecuteCached(Func, CacheDuration.Persist, cacheKey);


        }

        /// <summary>
        /// Returns the pages marked relevant for any of the current user's groups, sorted by title
        /// in the user's language. Unlike the must-read list there is no read filter, and the whole
        /// result is cached per user for searchResultCacheTime.
        /// </summary>
        [HttpGet]
        [Route("relevantpages")]
        public Relevant GetRelevantPages(string SPHostUrl, string siteUrl, string resultSource = "", string selectedProps = "")
        {
            var timeZoneNotInUseByPrincipal = false;
            Boolean.TryParse(_appSettingsManager.GetAppSetting("UseUserTimeZone"), out timeZoneNotInUseByPrincipal);

            // As in GetMustReadPages, a missing or non-true UseUserTimeZone setting selects the
            // branch that converts W365ValidTo to the person's time zone.
            if (!timeZoneNotInUseByPrincipal)
            {
                // The context is created before the cache lookup, so it is opened even on a cache
                // hit.
                using (var cc = _sharepointContextFactory.GetClientContext())
                {
                    var actions = new List<Action>();
                    string cacheKey = getCacheKey("relevantpages", siteUrl + "_" + resultSource + "_" + selectedProps.Replace(',', '_'), _userInfo);

                    return _cacheManager.ExecuteCached(() =>
                    {
                        var result = new Relevant();
                        var rows = new List<Dictionary<string, object>>();

                        var additionalProps = string.IsNullOrEmpty(selectedProps) ? new List<string>() : selectedProps.Split(',').ToList();

                        var searchResult = SearchForRelevantPages(0, rows, siteUrl, resultSource, additionalProps);
                        if (searchResult == null)
                            return result;

                        foreach (var r in searchResult)
                        {
                            if (r.ContainsKey("W365ValidTo") && r["W365ValidTo"] != null)
                            {
                                var dateString = r["W365ValidTo"].ToString().Split(';')[0];
                                var timeZone = cc.GetPersonTimeZone();

                                var newDate = timeZone.ParseDate(dateString);

                                // Conversions are collected here and applied only after the
                                // ExecuteQueryRetry below. On a cache hit none of this runs, and
                                // the stored result is returned as it was cached.
                                actions.Add(() => { r["W365ValidTo"] = newDate.ToDateString(); });
                            }


                            try
                            {
                                result.ManualPages.Add(new ManualPage((string) r["Title"], (string) r["Path"],
                                    (string) r["SPWebUrl"], (string) r["UIVersionStringOWSTEXT"],
                                    (string) r["ModifiedOWSDATE"], r));
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("RelevantPages: " + ex.Message, moduleName);
                            }
                        }

                        var comparer = StringComparer.Create(
                            new CultureInfo(_principalManager.GetCurrentPrincipal().LanguageTag),
                            true);
                        result.ManualPages = result.ManualPages.OrderBy(o => o.Title, comparer).ToList();

                        result.DisplayTemplates = GetDisplayTemplates();
                        cc.ExecuteQueryRetry();

                        // Copies the converted dates into the rows once the batched request has
                        // run, after sorting and template loading.
                        actions.ForEach(a => a.Invoke());

                        return result;

                    }, CacheDuration.Custom(searchResultCacheTime), cacheKey);
                }
            }
            else
            {
                // This is the same key as in the other branch, so changing the setting does not
                // separate entries that are already cached.
                string cacheKey = getCacheKey("relevantpages", siteUrl + "_" + resultSource + "_" + selectedProps.Replace(',', '_'), _userInfo);

                return _cacheManager.ExecuteCached(() =>
                {
                    var result = new Relevant();
                    var rows = new List<Dictionary<string, object>>();

                    var additionalProps = string.IsNullOrEmpty(selectedProps) ? new List<string>() : selectedProps.Split(',').ToList();

                    var searchResult = SearchForRelevantPages(0, rows, siteUrl, resultSource, additionalProps);
                    if (searchResult == null)
                        return result;

                    foreach (var r in searchResult)
                    {
                        try
                        {
                            result.ManualPages.Add(new ManualPage((string)r["Title"], (string)r["Path"],
                                (string)r["SPWebUrl"], (string)r["UIVersionStringOWSTEXT"],
                                (string)r["ModifiedOWSDATE"], r));
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("RelevantPages: " + ex.Message, moduleName);
                        }
                    }

                    var comparer = StringComparer.Create(
                        new CultureInfo(_principalManager.GetCurrentPrincipal().LanguageTag),
                        true);
                    result.ManualPages = result.ManualPages.OrderBy(o => o.Title, comparer).ToList();

                    result.DisplayTemplates = GetDisplayTemplates();

                    return result;

                }, CacheDuration.Custom(searchResultCacheTime), cacheKey);
            }
        }

        /// <summary>
        /// Records the page as read through the manager using the user's client context, then
        /// removes the user's canmarkasread entry for that page version so CanMarkAsRead
        /// recomputes. The key matches only if PageListId, PageId and PageVersion arrive in the
        /// same form as CanMarkAsRead's route values.
        /// </summary>
        [HttpPost]
        [Route("markasread")]
        public void MarkAsRead(ManualDto manualdto)
        {
            var clientContext = _sharepointContextFactory.GetClientContext();

            _manualManager.MarkPageAsRead(clientContext, manualdto);

            string cacheKey = getCacheKey("canmarkasread", manualdto.PageListId + "_" + manualdto.PageId + "_" + manualdto.PageVersion, _userInfo);

            _cacheManager.Remove(cacheKey);
        }

        [HttpGet]
        [Route("clearcache")]
        public void ClearCache()
        {
            // Clears this module's cache entries through the shared cache controller, which is
            // built here from the same managers.
            new CacheController(_cacheManager, _rightsManager, _configurationManager).ClearModuleCache(moduleName);
        }

        /// <summary>
        /// Runs the manual-page keyword query one 500-row page at a time and returns all rows
        /// chained together. It recurses while TotalRows exceeds the next start row: with 1200 rows
        /// it queries at 0, 500 and 1000, then stops.
        /// </summary>
        private IEnumerable<IDictionary<string, object>> SearchForAToZPages(int startRow, IEnumerable<IDictionary<string, object>> resultRows, string siteUrl, string resultSource, List<string> additionalProps)
        {
            using (var cc = _sharepointContextFactory.GetClientContext())
            {
                var qry = new KeywordQuery(cc);
                string qStr = queryBuilder(siteUrl);
                qry.QueryText = qStr;
                qry.RowLimit = 500;
                qry.StartRow = startRow;
                // Duplicates are kept here; GetAtoZPages later removes repeated paths.
                qry.TrimDuplicates = false;

                var selectProps = new List<string>()
                {
                    "Title",
                    "Path",
                    "SPWebUrl",
                    "contentclass",
                    "UIVersionStringOWSTEXT",
                    "ModifiedOWSDATE",
                    "W365ValidTo"
                };

                foreach (var selectedProp in selectProps)
                {
                    qry.SelectProperties.Add(selectedProp);
                }
                foreach (var additionalProp in additionalProps)
                {
                    // Each extra property is compared by exact, case-sensitive name against the
                    // fixed list before it is added.
                    if (selectProps.IndexOf(additionalProp) == -1)
                        qry.SelectProperties.Add(additionalProp);
                }

                Guid outerGuid;
                // A resultSource that is not a GUID leaves SourceId unset, so the query runs
                // against the default source.
                if (Guid.TryParse(resultSource, out outerGuid))
                    qry.SourceId = outerGuid;

                var searchExec = new SearchExecutor(cc);
                ClientResult<ResultTableCollection> results;

                try
                {
                    results = searchExec.ExecuteQuery(qry);
                    cc.ExecuteQueryRetry();
                }
                catch (Exception)
                {
                    // A failed execution is retried once with the same query; a second failure
                    // propagates to the caller.
                    results = searchExec.ExecuteQuery(qry);
                    cc.ExecuteQueryRetry();
                }

                // Concat chains each page onto the earlier ones lazily; the chain is enumerated
                // only by the caller.
                resultRows = resultRows.Concat(results.Value[0].ResultRows);

                return results.Value[0].TotalRows > startRow + 500 ? SearchForAToZPages(startRow + 500, resultRows, siteUrl, resultSource, additionalProps) : resultRows;
            }
        }

        /// <summary>
        /// Builds query text that matches items whose content type ID starts with either of two
        /// fixed prefixes, the trailing asterisk making each a prefix match. With a siteUrl, a path
        /// condition also limits hits to that URL followed by a slash; without one, the query
        /// covers everything the search covers.
        /// </summary>
        private static string queryBuilder(string siteUrl)
        {
            string qStr;
            if (string.IsNullOrEmpty(siteUrl))
            {
                qStr = "(contenttypeid:\"0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF3900E1A7B5EB4F6D4536ABA24236F66055A100543F47658363410F8DC099AA3188F089*\" OR \r\n                            contenttypeid:\"0x0101009D1CB255DA76424F860D91F20E6C41180077C2F34598E1437D8981D9B61DEB6DD100C73BD40873554BD294C3491242583F33*\")";
            }
            else
            {
                qStr = $"path:\"{siteUrl}/\" (contenttypeid:\"0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF3900E1A7B5EB4F6D4536ABA24236F66055A100543F47658363410F8DC099AA3188F089*\" OR\r\ncontenttypeid:\"0x0101009D1CB255DA76424F860D91F20E6C41180077C2F34598E1437D8981D9B61DEB6DD100C73BD40873554BD294C3491242583F33*\")";
            }
            return qStr;
        }

        /// <summary>
        /// Finds pages whose must-read field matches any of the current user's groups. The combined
        /// rows are cached per user, site, result source and extra properties for
        /// searchResultCacheTime.
        /// </summary>
        private IEnumerable<IDictionary<string, object>> SearchForMustReadPages(int startRow, IEnumerable<IDictionary<string, object>> resultRows, string siteUrl, string resultSource, List<string> additionalProps)
        {
            try
            {
                string cacheKey = getCacheKey("mustreadpages", siteUrl + "_" + resultSource + "_" + string.Join("_", additionalProps.ToArray()), _userInfo);

                return _cacheManager.ExecuteCached(() =>
                {
                    using (var cc = _sharepointContextFactory.GetClientContext())
                    {
                        // The group names for the user's login make up the refinement filter built
                        // in GetPartialResultMustReadPages.
                        List<string> userGroups = _manualManager.GetUserGroups(_userInfo.LoginName).ToList();

                        // More than 99 groups are split into batches of 99 with one search each,
                        // so 250 groups give batches of 99, 99 and 52. Rows whose UniqueId is
                        // already collected are skipped, so a page matched by several batches
                        // appears once.
                        if (userGroups.Count > 99)
                        {
                            const int iSize = 99;

                            var results = new List<IDictionary<string, object>>();
                            for (int i = 0; i < userGroups.Count; i = i + iSize)
                            {
                                var partUserGroups = userGroups.GetRange(i, Math.Min(iSize, userGroups.Count - i));

                                results.AddRange(GetPartialResultMustReadPages(startRow, resultRows, siteUrl, partUserGroups, resultSource, additionalProps).Where(r => !results.Any(x => Equals(x["UniqueId"], r["UniqueId"]))));
                            }
                            return results;
                        }
                        resultRows = GetPartialResultMustReadPages(startRow, resultRows, siteUrl, userGroups, resultSource, additionalProps);

                        return resultRows;
                    }

                }, CacheDuration.Custom(searchResultCacheTime), cacheKey);
            }
            catch (Exception ex)
            {
                // Any exception yields null, which the callers turn into an empty result.
                return null;
            }
        }

        /// <summary>
        /// Uses the same 99-group batching as SearchForMustReadPages, but against the relevant-for
        /// field and without its own cache; GetRelevantPages caches the finished result instead.
        /// </summary>
        private IEnumerable<IDictionary<string, object>> SearchForRelevantPages(int startRow, IEnumerable<IDictionary<string, object>> resultRows, string siteUrl, string resultSource, List<string> additionalProps)
        {
            try
            {
                using (var cc = _sharepointContextFactory.GetClientContext())
                {
                    List<string> userGroups = _manualManager.GetUserGroups(_userInfo.LoginName).ToList();

                    if (userGroups.Count > 99)
                    {
                        const int iSize = 99;

                        var results = new List<IDictionary<string, object>>();
                        for (int i = 0; i < userGroups.Count; i = i + iSize)
                        {
                            var partUserGroups = userGroups.GetRange(i, Math.Min(iSize, userGroups.Count - i));

                            results.AddRange(GetPartialResultRelevantPages(startRow, resultRows, siteUrl, partUserGroups, resultSource, additionalProps).Where(r => !results.Any(x => Equals(x["UniqueId"], r["UniqueId"]))));
                        }
                        return results;
                    }
                    resultRows = GetPartialResultRelevantPages(startRow, resultRows, siteUrl, userGroups, resultSource, additionalProps);

                    return resultRows;
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// The key is the module name, an underscore, the key, a colon, then secondKey followed
        /// directly by the login. A null secondKey or userInfo adds nothing, and no separator is
        /// placed between the two.
        /// </summary>
        private string getCacheKey(string key, string secondKey, IUserInfo userInfo)
        {
            return string.Format("{0}_{1}:{2}{3}", moduleName, key, (secondKey != null) ? secondKey : "", (userInfo != null) ? userInfo.LoginName : "");
        }

        /// <summary>
        /// The role attribute limits this action to managers and instance super admins; it returns
        /// the manager's report for the criteria unchanged.
        /// </summary>
        [HttpPost]
        [Route("compliancereport")]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Manager, MeldeviaRole.InstanceSuperAdmin)]
        public IEnumerable<ComplianceReportPageInfo> ComplianceReport(ComplianceReportCriteria criteria)
        {
            return _manualManager.GetComplianceReport(criteria);
        }


        /// <summary>
        /// Builds the same report as CSV: a delimiter hint line and a translated header, then for
        /// each page one Page line followed by one User line per user who has not read it. Example:
        /// a page with two non-readers produces three lines.
        /// </summary>
        [HttpPost]
        [Route("compliancecsv")]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Manager, MeldeviaRole.InstanceSuperAdmin)]
        public string ComplianceReportCsv(ComplianceReportCriteria criteria)
        {
            var csv = new StringBuilder();
            // The sep=, line tells spreadsheet programs that honour it to split fields on commas.
            csv.AppendLine("sep=,");
            AddHeaderLineToCsv(csv, "Level", "Web","Page", "Page Url", "Version", "Last modified", "Must read", "Not read", "User", "Account", "Reason", "Version read");

            var report = _manualManager.GetComplianceReport(criteria);

            // Row labels are always translated for en-us, whatever the user's language.
            var lang = "en-us";
            foreach (var reportPage in report)
            {
                // Page lines pass null for the last four columns, which AddLineToCsv writes as
                // empty fields.
                AddLineToCsv(csv, _translationManager.Translate("Page", lang, true), reportPage.WebTitle, reportPage.PageName, reportPage.PageUrl, reportPage.PageVersion, reportPage.PageLastModified, reportPage.NeedReadUsersCount, reportPage.NotReadUsers.Count, null, null, null, null);
                foreach (var notReadUser in reportPage.NotReadUsers)
                {
                    // The reasons are joined with commas inside one quoted field, so they stay in
                    // a single column.
                    AddLineToCsv(csv, _translationManager.Translate("User", lang, true), reportPage.WebTitle, reportPage.PageName, reportPage.PageUrl, reportPage.PageVersion, reportPage.PageLastModified, reportPage.NeedReadUsersCount, reportPage.NotReadUsers.Count, notReadUser.DisplayName, notReadUser.AccountName , string.Join(",", notReadUser.Reasons), notReadUser.VersionRead);
                }
            }
            return csv.ToString();
        }

        /// <summary>
        /// Writes the header row: each value is translated for en-us, wrapped in double quotes with
        /// embedded quotes doubled, and separated by commas. Example: a header Say "hi" is written
        /// as "Say ""hi""".
        /// </summary>
        private void AddHeaderLineToCsv(StringBuilder csv, params string[] values)
        {
            string delimiter = "";
            foreach (var p in values)
            {
                csv.AppendFormat("{0}\"{1}\"", delimiter, _translationManager.Translate(p, "en-us", true).Replace("\"", "\"\""));
                delimiter = ",";
            }
            csv.AppendLine();

        }

        /// <summary>
        /// Writes one data row with one field per value. The delimiter goes before every field
        /// except the first, so null values still hold their column position.
        /// </summary>
        private void AddLineToCsv(StringBuilder csv, params object[] values)
        {
            string delimiter = "";
            foreach (var p in values)
            {
                if (p == null)
                {
                    csv.Append(delimiter);
                    delimiter = ",";
                    continue;
                }

                // Chooses the format by runtime type name. Strings are quoted with inner quotes
                // doubled, DateTime values are written unquoted as year-month-day hours:minutes,
                // and anything else, such as the counts, uses its default formatting without
                // quotes.
                switch (p.GetType().Name)
                {
                    case "String":
                        csv.AppendFormat("{0}\"{1}\"", delimiter, ((string) p).Replace("\"", "\"\""));
                        break;
                    case "DateTime":
                        csv.AppendFormat("{0}{1:yyyy-MM-dd HH:mm}", delimiter, p);
                        break;
                    default:
                        csv.AppendFormat("{0}{1}", delimiter, p);
                        break;
                }
                delimiter = ",";

            }
            csv.AppendLine();
        }

    /// <summary>
    /// Runs the manual-page query with a refinement filter on W365ManualMustReadOWSUSER for the
    /// given groups. It pages through 500 rows at a time like SearchForAToZPages, but without a
    /// retry, and any error returns null.
    /// </summary>
    private IList<IDictionary<string, object>> GetPartialResultMustReadPages(int startRow, IEnumerable<IDictionary<string, object>> resultRows, string siteUrl, List<string> userGroups, string resultSource, List<string> additionalProps)
        {
            try
            {
                using (var cc = _sharepointContextFactory.GetClientContext())
                {
                     var qStr = queryBuilder(siteUrl);

                    var qry = new KeywordQuery(cc)
                    {
                        QueryText = qStr,
                        Refiners = "W365ManualMustReadOWSUSER",
                        RowLimit = 500,
                        StartRow = startRow,
                        TrimDuplicates = false,
                    };


                    var selectProps = new List<string>()
                    {
                        "Title",
                        "Path",
                        "SPWebUrl",
                        "contentclass",
                        "UIVersionStringOWSTEXT",
                        "ModifiedOWSDATE",
                        "W365ManualMustReadOWSUSER",
                        "UniqueId",
                        "W365ValidTo",
                    };

                    foreach (var selectedProp in selectProps)
                    {
                        qry.SelectProperties.Add(selectedProp);
                    }
                    foreach (var additionalProp in additionalProps)
                    {
                        if (selectProps.IndexOf(additionalProp) == -1)
                            qry.SelectProperties.Add(additionalProp);
                    }

                    Guid outerGuid;
                    if (Guid.TryParse(resultSource, out outerGuid))
                        qry.SourceId = outerGuid;

                    // A null or empty group list leaves the filter as an empty string, which is
                    // still added to RefinementFilters.
                    string mustReadQuery = "";

                    if (userGroups != null && userGroups.Count > 0)
                    {
                        if (userGroups.Count == 1)
                        {
                            mustReadQuery = "W365ManualMustReadOWSUSER:\"" + userGroups[0] + "\"";
                        }
                        else if (userGroups.Count > 1)
                        {
                            // Groups are folded into nested two-argument or() calls. Example: with
                            // F for W365ManualMustReadOWSUSER, groups g1, g2, g3 give
                            // or(or(F:"g1",F:"g2"),F:"g3"); a single group gives just F:"g1".
                            for (int i = 0; i < userGroups.Count; i++)
                            {
                                if (i == 0)
                                {
                                    mustReadQuery = "or(W365ManualMustReadOWSUSER:\"" + userGroups[i] + "\"";
                                }
                                else if(i==1)
                                {
                                        mustReadQuery = mustReadQuery + ",W365ManualMustReadOWSUSER:\"" + userGroups[i] + "\")";
                                }
                                else
                                {
                                    mustReadQuery = "or(" + mustReadQuery + ",W365ManualMustReadOWSUSER:\"" + userGroups[i] + "\")";
                                }
                            }
                        }
                    }

                    qry.RefinementFilters.Add(mustReadQuery);

                    var searchExec = new SearchExecutor(cc);

                    var results = searchExec.ExecuteQuery(qry);
                    cc.ExecuteQueryRetry();

                    resultRows = resultRows.Concat(results.Value[0].ResultRows);

                    // Paging recurses with the same groups until TotalRows is reached, and the
                    // final chain is turned into a list.
                    return results.Value[0].TotalRows > startRow + 500 ? GetPartialResultMustReadPages(startRow + 500, resultRows, siteUrl, userGroups, resultSource, additionalProps) : resultRows.ToList();
                }
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the same query and paging as GetPartialResultMustReadPages, filtered on
        /// W365ManualRelevantForOWSUSER instead.
        /// </summary>
        private IList<IDictionary<string, object>> GetPartialResultRelevantPages(int startRow, IEnumerable<IDictionary<string, object>> resultRows, string siteUrl, List<string> userGroups, string resultSource, List<string> additionalProps)
        {
            try
            {
                using (var cc = _sharepointContextFactory.GetClientContext())
                {
                     var qStr = queryBuilder(siteUrl);

                    var qry = new KeywordQuery(cc)
                    {
                        QueryText = qStr,
                        Refiners = "W365ManualRelevantForOWSUSER",
                        RowLimit = 500,
                        StartRow = startRow,
                        TrimDuplicates = false,
                    };

                    var selectProps = new List<string>()
                    {
                        "Title",
                        "Path",
                        "SPWebUrl",
                        "contentclass",
                        "UIVersionStringOWSTEXT",
                        "ModifiedOWSDATE",
                        "W365ManualRelevantForOWSUSER",
                        "UniqueId",
                        "W365ValidTo",
                    };

                    foreach (var selectedProp in selectProps)
                    {
                        qry.SelectProperties.Add(selectedProp);
                    }
                    foreach (var additionalProp in additionalProps)
                    {
                        if (selectProps.IndexOf(additionalProp) == -1)
                            qry.SelectProperties.Add(additionalProp);
                    }

                    Guid outerGuid;
                    if (Guid.TryParse(resultSource, out outerGuid))
                        qry.SourceId = outerGuid;

                    string relevantForQuery = "";

                    if (userGroups != null && userGroups.Count > 0)
                    {
                        if (userGroups.Count == 1)
                        {
                            relevantForQuery = "W365ManualRelevantForOWSUSER:\"" + userGroups[0] + "\"";
                        }
                        else if (userGroups.Count > 1)
                        {
                            // The nested or() calls are built the same way, except that the first
                            // group's value ends with an asterisk inside the quotes. Example: with
                            // R for W365ManualRelevantForOWSUSER, groups g1, g2, g3 give
                            // or(or(R:"g1*",R:"g2"),R:"g3"); a single group has no asterisk.
                            for (int i = 0; i < userGroups.Count; i++)
                            {
                                if (i == 0)
                                {
                                    relevantForQuery = "or(W365ManualRelevantForOWSUSER:\"" + userGroups[i] + "*\"";
                                }
                                else if (i==1)
                                {
                                    relevantForQuery = relevantForQuery + ",W365ManualRelevantForOWSUSER:\"" + userGroups[i] + "\")";
                                }
                                else
                                {
                                    relevantForQuery = "or(" + relevantForQuery + ",W365ManualRelevantForOWSUSER:\"" + userGroups[i] + "\")";
                                }
                            }
                        }
                    }

                    qry.RefinementFilters.Add(relevantForQuery);

                    var searchExec = new SearchExecutor(cc);

                    var results = searchExec.ExecuteQuery(qry);
                    cc.ExecuteQueryRetry();
                    
                    resultRows = resultRows.Concat(results.Value[0].ResultRows);

                    return results.Value[0].TotalRows > startRow + 500 ? GetPartialResultRelevantPages(startRow + 500, resultRows, siteUrl, userGroups, resultSource, additionalProps) : resultRows.ToList();
                }
            }
            catch (Exception ex)
            {
                // Any exception during the query or paging returns null.
                return null;
            }
        }
    }
}
