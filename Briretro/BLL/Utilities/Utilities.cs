/*
 * Static helpers for a SharePoint-backed web application. They resolve Azure AD tenant ids, run
 * background work under the caller's identity and HTTP context, clean HTML and URL parts, parse
 * dates and cultures, and find or create taxonomy terms, term sets and groups through the client
 * object model. The only shared mutable state is the tenant-id cache. Each client-object call
 * follows the same order: queue objects with Load, send them with ExecuteQueryRetry, and only then
 * read their properties. The public taxonomy helpers that return a value catch every exception and
 * return null, so callers must treat null as "not found or failed".
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using System.Xml.XPath;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Managers.Contracts;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Microsoft.SharePoint.Client.UserProfiles;
using Newtonsoft.Json;

namespace Briretro.BLL.Utilities
{
    
    /// <summary>
    /// Stateless apart from the tenant cache, so every member can be called from any thread.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Maps an Azure tenant name to its tenant id. It is shared by all requests, which is why a
        /// concurrent dictionary is used. Entries are never evicted, and only successful, non-empty
        /// lookups are stored.
        /// </summary>
        private static ConcurrentDictionary<string, string> _tenantCache = new ConcurrentDictionary<string, string>();
        private const string DefaultLocale = "en-us";
        private const uint DefaultCulture = 1033;
        public const string MeldeviaGlobalTermGroupName = "Meldevia Global";
        public const string MeldeviaGlobalTermGroupId = "10000001-1001-1001-1001-100000000001";

        #region Background task helper

        /// <summary>
        /// Queues work on the hosting environment while keeping who the caller is and which request
        /// it came from.
        /// </summary>
        public static void QueueBackgroundWorkItem(Action<CancellationToken> action)
        {
            // Copies the current claims principal, or takes null when the thread principal is not
            // claims-based. The copy is captured here because the background thread would
            // otherwise run with whatever principal that thread happens to have.
            ClaimsPrincipal principal = (Thread.CurrentPrincipal as ClaimsPrincipal) != null ? new ClaimsPrincipal(Thread.CurrentPrincipal) : null;
            // Captured on the request thread because HttpContext.Current is empty on a background
            // worker thread.
            HttpContext httpContext = HttpContext.Current;
            #pragma warning disable 618
            // The lambda restores the captured principal and context before calling the action, so
            // code inside it can keep reading Thread.CurrentPrincipal and HttpContext.Current. The
            // cancellation token comes from the hosting environment and is passed straight
            // through.
            HostingEnvironment.QueueBackgroundWorkItem(ct =>
            {
                Thread.CurrentPrincipal = principal;
                HttpContext.Current = httpContext;
                action(ct);
            });
            #pragma warning restore 618
        }

        #endregion

        #region Tenant extensions

        /// <summary>
        /// Returns the tenant id for a tenant name, or "" when the name is empty or discovery
        /// fails. Results are served from the cache after the first successful lookup.
        /// </summary>
        public static string GetTenantID(string azureTenantname)
        {
            if (string.IsNullOrEmpty(azureTenantname))
                return "";

            if (_tenantCache.TryGetValue(azureTenantname, out var cachedTenant))
                return cachedTenant;

            string tenant = "";
            try
            {
                using (WebClient web = new WebClient())
                {
                    // The AADInstance setting, or the fallback format, must contain "{0}", which
                    // receives the tenant name. Only the "issuer" field of the OpenID discovery
                    // document is read.
                    var openid = JsonConvert.DeserializeAnonymousType(web.DownloadString(string.Format(Ioc.Resolve<IAppSettingsManager>().GetAppSetting("AADInstance") ?? "https://login.windows.net/{0}", azureTenantname) + "/.well-known/openid-configuration"), new { issuer = "" });
                    // Takes the last path segment of the issuer. For an issuer ending ".../abc/",
                    // TrimEnd gives ".../abc", LastIndexOf finds the slash before "abc", Substring
                    // on the untrimmed issuer yields "/abc/", and Trim leaves "abc".
                    tenant = openid.issuer.Substring(openid.issuer.TrimEnd("/".ToCharArray()).LastIndexOf("/")).Trim("/".ToCharArray());
                }
            }
            catch (Exception)
            {
            }

            // A failed download is not kept: the next call tries again
            if (!string.IsNullOrEmpty(tenant))
                _tenantCache[azureTenantname] = tenant;

            return tenant;
        }

        #endregion

        #region User extensions

        /// <summary>
        /// Decides whether an email or login belongs to an external user. The email must not be
        /// null, since it is lowercased before any check.
        /// </summary>
        public static bool IsExternal(string email, IAppSettingsManager appSettingsManager, IFeatureToggleManager featureToggleManager)
        {
            // Logins containing "#ext#" count as external whatever the whitelist says.
            if (email.ToLower().Contains("#ext#"))
                return true;

            // With the toggle off, every address without "#ext#" counts as internal.
            if (!featureToggleManager.IsActive("UseInternalUsersDomainWhitelist")) return false;

            string internalUsersDomainWhitelist = appSettingsManager.GetAppSetting("InternalUsersDomainWhitelist");
            // Domains are separated by ";", and empty entries are ignored. A missing setting
            // leaves the array null, and every address is then treated as external.
            string[] emailDomains = internalUsersDomainWhitelist?.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            // Loop through the internal users domain whitelist to see if any of its domains are part of this email
            if (emailDomains != null)
                foreach (string emailDomain in emailDomains)
                {
                    if (email.ToLower().EndsWith($"@{emailDomain.ToLower()}"))
                    {
                        // Email domain is in the internal users domain whitelist.
                        return false;
                    }
                }

            // Reached when the toggle is on and no whitelisted domain matched.
            return true;
        }

        #endregion

        #region Strip HTML

        /// <summary>
        /// Turns HTML into one line of plain text. Null or empty input gives "". For example,
        /// "&lt;p&gt;a&lt;/p&gt;&lt;p&gt;b &amp;amp; c&lt;/p&gt;" becomes "a b &amp; c".
        /// </summary>
        public static string StripHTML(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";

            // Replace </p> and <br> tags with space
            string sbr = Regex.Replace(s, "<\\/p>|<br?[^>]+>", " ").Trim();

            //Strip any additional HTML tags that might exist.
            string sStrip = Regex.Replace(Regex.Replace(sbr, "<[^>]+>|&nbsp;", "").Trim(), @"\s{2,}", " ");

            //Replace any html encoded chars.
            return WebUtility.HtmlDecode(sStrip).Trim();
        }

        #endregion

        #region Async download

        /// <summary>
        /// Creates a fixed-size pool of already finished tasks. GetEmptySlot then reports every
        /// slot as free until the caller puts real work into a slot.
        /// </summary>
        public static Task[] InitTaskQueue(int numberOfSiteCollectionsToUpgradeSimultaneous)
        {
            Task[] queue = new Task[numberOfSiteCollectionsToUpgradeSimultaneous];
            // A negative size throws when the array is created. A size of zero gives an empty pool
            // in which GetEmptySlot always returns -1.
            for (int i = 0; i < queue.Length; i++)
                queue[i] = Task.Run(() =>
                {
                    // Do nothing
                });

            // Wait for all empty tasks to complete
            Task.WaitAll(queue);

            return queue;
        }

        /// <summary>
        /// Returns the index of the first slot that is null or whose task has finished, scanning
        /// from index 0. A caller receiving -1 must wait for a running task before asking again.
        /// </summary>
        public static int GetEmptySlot(Task[] queue)
        {
            for (int index = 0; index < queue.Length; index++)
            {
                // Check for uninitialized tasks or completed tasks
                if (queue[index] == null || queue[index].IsCompleted)
                {
                    return index;
                }
            }

            return -1;//All slots are full
        }

        #endregion

        #region Sharepoint

        /// <summary>
        /// Produces an ASCII-only URL segment. A one-argument call resolves to this overload rather
        /// than the one with the optional parameter. Example: "__Frå nord" → "Fraa nord" →
        /// "Fraa_nord".
        /// </summary>
        public static string MakeValidSharePointUrlPart(string urlPart)
        {
            //Replace Scandinavian characters
            string safe = urlPart.Replace("Æ", "Ae")
                .Replace("æ", "ae")
                .Replace("Ø", "O")
                .Replace("ø", "o")
                .Replace("Å", "Aa")
                .Replace("å", "aa")
                .Replace("å", "aa");

            //Remove underscore at the start of the value
            safe = Regex.Replace(safe, "^_*", "");

            //Remove invalid chars - only allow A-Z, a-z, 0-9 and -
            Regex rex = new Regex("[^A-Za-z0-9-]", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

            //Replace invalid url with underscore
            return rex.Replace(safe, "_");
        }

        /// <summary>
        /// Only SiteCollections transliterates the Nordic letters and strips leading underscores.
        /// Every other site type goes straight to HandleSpecialCharacters, so letters from any
        /// script are kept.
        /// </summary>
        public static string MakeValidSharePointUrlPart(string urlPart, SiteRepositoryConfigType siteType = SiteRepositoryConfigType.None)
        {
            if (siteType != SiteRepositoryConfigType.None && siteType == SiteRepositoryConfigType.SiteCollections)
            {
                string safe = urlPart
                    .Replace("Æ", "Ae")
                    .Replace("æ", "ae")
                    .Replace("Ø", "O")
                    .Replace("ø", "o")
                    .Replace("Å", "Aa")
                    .Replace("å", "aa")
                    .Replace("Á", "A");

                return HandleSpecialCharacters(Regex.Replace(safe, "^_*", ""));
            }

            return HandleSpecialCharacters(urlPart);
        }

        /// <summary>
        /// Keeps letters, combining marks and digits of any script and turns every other single
        /// character into "_". For example, "R&amp;D team-x" becomes "R_D_team_x". Line breaks are
        /// not matched by "." and stay as they are.
        /// </summary>
        public static string HandleSpecialCharacters(string urlPart)
        {
            Regex rex = new Regex(@"((?![\p{L}\p{M}\p{N}]+).)", RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

            return rex.Replace(urlPart, "_");  // Some characters are not allowed as SPSite name e.g. '&','Ð' so these are replaced with the underscore character '_'.
        }

        #endregion

        #region Content Types

        /// <summary>
        /// Parses entries of the form "Name;#Id" separated by "|" and returns only the names. For
        /// example, "Doc;#0x01|Page;#0x02" → ["Doc", "Page"].
        /// </summary>
        public static List<string> SplitContentTypes(string contentTypes)
        {
            var result = new List<string>();

            List<string> listOfContentTypes = new List<string>();
            if (contentTypes.IndexOf("|") >= 0)
            {
                // This site had multiple content types (uncommon situation).
                listOfContentTypes = contentTypes.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();                
            }
            else
            {
                // This site had exactly one content type (the common situation)                
                listOfContentTypes.Add(contentTypes);
            }

            foreach (string contentType in listOfContentTypes)
            {
                // Every entry must contain ";#". Otherwise IndexOf returns -1 and the name
                // Substring on the next line throws, and that includes an empty input string.
                string id = contentType.Substring(contentType.IndexOf(";#") + 2);
                string name = contentType.Substring(0, contentType.IndexOf(";#"));
                result.Add(name);
            }

            return result;
        }

        #endregion
        #region User

        /// <summary>
        /// Builds a user object from a site user id in two round trips. The first loads the user to
        /// get the login name; the second loads the selected profile properties for that login.
        /// </summary>
        public static MeldeviaUser GetWizdomuser(int id, ClientContext clientContext, ProfilePictureManager profilePictureManager)
        {
            MeldeviaUser meldeviaUser = new MeldeviaUser();

            //get user name from id
            User user = clientContext.Web.GetUserById(id);
            clientContext.Load(user);
            clientContext.ExecuteQueryRetry();
            meldeviaUser.AccountName = user.LoginName;

            PeopleManager peopleManager = new PeopleManager(clientContext);
            PersonProperties properties = peopleManager.GetPropertiesFor(user.LoginName);
            clientContext.Load(properties, p => p.DisplayName, p => p.PictureUrl, p => p.Email, p => p.UserUrl);
            clientContext.ExecuteQueryRetry();

            // A property the profile service did not return falls back to the user's site title
            // for the name, and to "" for email and profile URL.
            meldeviaUser.Name = properties.IsPropertyAvailable("DisplayName") ? properties.DisplayName : user.Title;
            // A null picture manager yields an empty picture URL rather than an exception.
            meldeviaUser.PictureURL = profilePictureManager?.GetProxyUrl(user.LoginName, clientContext.Url) ?? "";

            meldeviaUser.Email = properties.IsPropertyAvailable("Email") ? properties.Email : "";
            meldeviaUser.PublicUrl = properties.IsPropertyAvailable("UserUrl") ? properties.UserUrl : "";

            return meldeviaUser;
        }
        #endregion

        #region Taxonomy
        /// <summary>
        /// Despite its name, termId is parsed as a Guid and used as a term set id in the default
        /// keywords term store. The term is then found by label among all terms of that set. A
        /// malformed Guid, a missing set or a missing label all end in null.
        /// </summary>
        public static IDictionary<string, string> GetTermCustomProperties(ClientContext clientContext, string termId, string termName)
        {
            try
            {
                ///Get the default term store
                TaxonomySession taxonomySession = TaxonomySession.GetTaxonomySession(clientContext);
                clientContext.Load(taxonomySession);
                clientContext.ExecuteQueryRetry();
                TermStore keywordsTermStore = taxonomySession.GetDefaultKeywordsTermStore();
                clientContext.ExecuteQueryRetry();

                ///Get the Root Term Group
                TermSet termSet = keywordsTermStore.GetTermSet(new Guid(termId));
                clientContext.Load(termSet);
                clientContext.ExecuteQueryRetry();

                ///Get the Row Terms With Terms Labels Marked "&" as another character 
                TermCollection terms = termSet.GetAllTerms();
                clientContext.Load(terms);
                clientContext.ExecuteQueryRetry();

                #region Handle the special character problem.
                //Set the reference symbol to & again as it can't be a part of the query. This is however the only way we can get the terms with Labels marked "&".
                string termNameReplaced = termName.Replace("&", "＆");
                #endregion

                Term term = terms.GetByName(termNameReplaced); /// getting the term from the term collection
                clientContext.Load(term);
                clientContext.ExecuteQueryRetry();

                return term.CustomProperties;

            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Looks a term up directly by id in the default keywords term store. Any failure during
        /// the round trips returns null.
        /// </summary>
        public static Term GetTermById(ClientContext clientContext,Guid termId)
        {
            try
            {
                ///Get the default term store
                TaxonomySession taxonomySession = TaxonomySession.GetTaxonomySession(clientContext);
                clientContext.Load(taxonomySession);
                clientContext.ExecuteQueryRetry();
                TermStore keywordsTermStore = taxonomySession.GetDefaultKeywordsTermStore();
                clientContext.ExecuteQueryRetry();

                Term term = keywordsTermStore.GetTerm(termId); /// getting the term from the term collection
                clientContext.Load(term);
                clientContext.ExecuteQueryRetry();

                return term;

            }
            catch (Exception)
            {
                return null;
            }

        }
        

        /// <summary>
        /// Adds a term, translated into the term store's default language, to the named term set in
        /// the site collection's own group. Passing true to GetSiteCollectionGroup creates that
        /// group if it is missing.
        /// </summary>
        public static void CreateTerm(ClientContext context, string termSetName, string term)
        {
            ITranslationManager translationManager = Ioc.Resolve<ITranslationManager>();
            try
            {
                // If the term set does not exist CreateTerm will throw an exception of The operation failed due to a server error message
                TermStore termStore = TaxonomySession.GetTaxonomySession(context).GetDefaultSiteCollectionTermStore();
                context.Load(termStore, s => s.Id, s => s.DefaultLanguage);
                TermGroup termGroup = termStore.GetSiteCollectionGroup(context.Site, true);
                context.Load(termGroup);

                TermSet termSet = termGroup.TermSets.GetByName(termSetName);
                context.Load(termSet);
                // Store, group and set are loaded in one batch, because DefaultLanguage has to be
                // known before the name is translated.
                context.ExecuteQueryRetry();

                // Each call uses a fresh Guid. A second call with the same name is therefore a
                // separate create request, and any server error from it is swallowed below, so the
                // caller cannot tell whether the term was created.
                termSet.CreateTerm(translationManager.Translate(term, (uint)termStore.DefaultLanguage, true), termStore.DefaultLanguage, Guid.NewGuid());
                try
                {
                    context.ExecuteQueryRetry();
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            catch (Exception)
            {
                // ignored
            }

        }

        /// <summary>
        /// Turns a flat term collection into a tree keyed by each term's ";"-separated path. The
        /// tree is built into spTerms itself, and the same list is returned. Every term in allTerms
        /// needs IsDeprecated, PathOfTerm, Id and IsAvailableForTagging loaded.
        /// </summary>
        private static List<SPTerm> TransformTermsAsTree(List<SPTerm> spTerms, TermCollection allTerms)
        {
            foreach (Term term in allTerms)
            {
                if (term.IsDeprecated) continue;
                // For example, with terms "A;B" and then "A", the first creates node A with no Id
                // and its child B. The second finds A at the top level and gives it A's Id and
                // tagging flag.
                string[] terms = term.PathOfTerm.Split(new char[] { Char.Parse(";") });
                List<SPTerm> lstTerms = spTerms;

                for (int i = 0; i < terms.Length; i++)
                {
                    bool found = false;
                    int loop = 0;
                    for (loop = 0; loop < lstTerms.Count; loop++)
                    {
                        // Names are compared case-sensitively, so "a" and "A" become sibling
                        // nodes.
                        if (lstTerms[loop].Name == terms[i])
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        SPTerm newTerm = new SPTerm() { Name = terms[i] };
                        if (i == terms.Length - 1)
                        {
                            newTerm.Id = term.Id;
                            newTerm.IsAvailableForTagging = term.IsAvailableForTagging;
                        }
                        lstTerms.Add(newTerm);
                        // Only intermediate segments descend into the new node's children. A new
                        // leaf ends the path.
                        if (i != terms.Length - 1)
                        {
                            lstTerms = newTerm.Children;
                        }
                    }
                    else
                    {
                        SPTerm newTerm = lstTerms[loop];
                        if (i == terms.Length - 1)
                        {
                            newTerm.Id = term.Id;
                            newTerm.IsAvailableForTagging = term.IsAvailableForTagging;

                        }
                        lstTerms = newTerm.Children;
                    }
                }

            }

            return spTerms;
        }


        /// <summary>
        /// Follows the same store, group and set path as CreateTerm. Only the term name is
        /// translated, and the lookup covers only the set's top-level terms. Null on any failure.
        /// </summary>
        public static Term GetSiteCollectionTermByName(ClientContext context, string termSetName, string termName)
        {
            ITranslationManager translationManager = Ioc.Resolve<ITranslationManager>();
            try
            {
                // If the term set does not exist CreateTerm will throw an exception of The operation failed due to a server error message
                TermStore termStore = TaxonomySession.GetTaxonomySession(context).GetDefaultSiteCollectionTermStore();
                context.Load(termStore, s => s.Id, s => s.DefaultLanguage);
                TermGroup termGroup = termStore.GetSiteCollectionGroup(context.Site, true);
                context.Load(termGroup);

                TermSet termSet = termGroup.TermSets.GetByName(termSetName);
                context.Load(termSet);
                context.ExecuteQueryRetry();

                Term terminstance = termSet.Terms.GetByName(translationManager.Translate(termName, (uint)termStore.DefaultLanguage, true));
                context.Load(terminstance);
                context.ExecuteQueryRetry();

                return terminstance;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Unlike GetSiteCollectionTermByName, the term set name itself is translated before the
        /// lookup.
        /// </summary>
        public static TermSet GetSiteCollectionTermSetByName(ClientContext context, string termSetName)
        {
            ITranslationManager translationManager = Ioc.Resolve<ITranslationManager>();
            try
            {
                // If the term set does not exist CreateTerm will throw an exception of The operation failed due to a server error message
                TermStore termStore = TaxonomySession.GetTaxonomySession(context).GetDefaultSiteCollectionTermStore();
                context.Load(termStore, s => s.Id, s => s.DefaultLanguage);
                TermGroup termGroup = termStore.GetSiteCollectionGroup(context.Site, true);
                context.Load(termGroup);
                // Must run before the translation below, because DefaultLanguage is only readable
                // once the store has been fetched.
                context.ExecuteQueryRetry();
                TermSet termSet = termGroup.TermSets.GetByName(translationManager.Translate(termSetName, (uint)termStore.DefaultLanguage, true));
                context.Load(termSet);

                context.ExecuteQueryRetry();
                return termSet;
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion

        #region Page

        /// <summary>
        /// Chooses a cache lifetime from a page version string. "null" gives 20 seconds. "3_2"
        /// normalises to "3.2" and gives 1 second. "4,0" → "4.0" and "5" both keep the given ts.
        /// </summary>
        public static CacheDuration.CacheTimeSpan GetCacheTimespan(string pageVersion, TimeSpan ts)
        {
            if (pageVersion == "null")
                // No version could be retrieved. Probably because the page which the page is saved in is locked for editing.
                return CacheDuration.Custom(new TimeSpan(0, 0, 20));

            string vers = pageVersion.Replace(",", ".").Replace("_", ".").Trim();
            return CacheDuration.Custom(vers.Contains(".") && !vers.EndsWith(".0") ? new TimeSpan(0, 0, 1) : ts);
        }

        #endregion
        #region Culture
        /// <summary>
        /// Reads the web's language once per web URL and keeps it in the cache manager under
        /// "WebLanguage:" plus the URL. Later calls for the same URL make no round trip.
        /// </summary>
        public static uint GetWebLanguage(Web web)
        {
            uint webLang = Ioc.ResolveLazy<ICacheManager>().Value.ExecuteCached(() =>
            {
                //get web language
                web.Context.Load(web, w => w.Language);
                web.Context.ExecuteQueryRetry();
                return web.Language;
            }, CacheDuration.Persist, CacheDuration.Persist, "WebLanguage:" + web.Context.Url);

            return webLang;
        }


        /// <summary>
        /// Converts an LCID to its culture name. An unknown LCID throws from the CultureInfo
        /// constructor.
        /// </summary>
        public static string CultureToLocale(uint lang)
        {
            CultureInfo info = new CultureInfo((int)lang);
            return info.Name;
        }

        /// <summary>
        /// Converts a culture name to its LCID. For example, "da-DK" and CultureToLocale round-trip
        /// to each other. Unknown names throw.
        /// </summary>
        public static uint LocaleToCulture(string lang)
        {
            CultureInfo info = new CultureInfo(lang);
            return (uint)info.LCID;
        }

        #endregion

        #region Utilities
        /// <summary>
        /// Returns nullValue for null or database null, and otherwise converts the object. For
        /// example, IsNull&lt;int&gt;("42", 0) → 42 and IsNull&lt;int&gt;(DBNull.Value, -1) → -1.
        /// An unconvertible value throws from Convert.ChangeType.
        /// </summary>
        public static T IsNull<T>(object obj, T nullValue)
        {
            if (obj == null || obj == Convert.DBNull || obj == DBNull.Value) return nullValue;
            return (T)Convert.ChangeType(obj, typeof(T));
        }
        #endregion


        #region Taxonomy
        /// <summary>
        /// Finds the fixed global term group, creating it if it is missing. When no store is
        /// passed, the site collection's default term store is used.
        /// </summary>
        public static TermGroup GetMeldeviaGlobalTermGroup(ClientContext context, TermStore store = null)
        {
            TermGroup termGroup = null;
            try
            {
                if (store == null) store = TaxonomySession.GetTaxonomySession(context).GetDefaultSiteCollectionTermStore();
                context.Load(store, s => s.Id, s => s.DefaultLanguage, s => s.Groups);
                context.ExecuteQueryRetry();
                // A group matches either by case-insensitive name or by the fixed id, so a renamed
                // group with that id is still found.
                termGroup = store.Groups.FirstOrDefault(g =>
                    g.Name.ToLower() == MeldeviaGlobalTermGroupName.ToLower() ||
                    g.Id == new Guid(MeldeviaGlobalTermGroupId));

                // If creation fails, the exception is swallowed and termGroup stays null, which is
                // what the caller receives.
                if (termGroup is null)
                {
                    try
                    {
                        TermGroup insertTermGroup = store.CreateGroup(MeldeviaGlobalTermGroupName, new Guid(MeldeviaGlobalTermGroupId));
                        context.Load(insertTermGroup);
                        context.ExecuteQueryRetry();
                        // ServerObjectIsNull is only populated after the load above has run.
                        if (insertTermGroup != null && !insertTermGroup.ServerObjectIsNull.Value)
                        {
                            termGroup = insertTermGroup;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }

            return termGroup;
        }

        /// <summary>
        /// Resolves the term set bound to a taxonomy field on the root web. The field is found by
        /// internal name or title, its TermSetId is read, and the set is loaded from the site
        /// collection's default term store. A missing field, missing set or any error gives null.
        /// </summary>
        public static TermSet GetFieldTermSet(ClientContext context, string fieldName)
        {
            TermSet fieldTermSet = null;
            try
            {
                Field matchedField = context.Site.RootWeb.Fields.GetByInternalNameOrTitle(fieldName);
                context.Load(matchedField);
                context.ExecuteQueryRetry();
                if (matchedField != null && !matchedField.ServerObjectIsNull.Value)
                {
                    // CastTo only changes the client-side proxy type. A non-taxonomy field fails
                    // when TermSetId is fetched, and that failure ends in the outer catch.
                    TaxonomyField taxonomyField = context.CastTo<TaxonomyField>(matchedField);
                    context.Load(taxonomyField, f => f.TermSetId);
                    context.ExecuteQueryRetry();
                    if (taxonomyField != null && !taxonomyField.ServerObjectIsNull.Value)
                    {
                        Guid termSetId = taxonomyField.TermSetId;
                        TermStore store = TaxonomySession.GetTaxonomySession(context).GetDefaultSiteCollectionTermStore();
                        context.Load(store, s => s.Id, s => s.DefaultLanguage);
                        context.ExecuteQueryRetry();
                        fieldTermSet = store.GetTermSet(termSetId);
                        context.Load(fieldTermSet);
                        context.ExecuteQueryRetry();
                        if (fieldTermSet != null && fieldTermSet.ServerObjectIsNull.Value)
                        {
                            fieldTermSet = null;
                        }
                    }
                }
                
            }
            catch (Exception)
            {
                return null;
            }

            return fieldTermSet;
        }

        /// <summary>
        /// Loads the store first so the term name can be translated into its default language. It
        /// then searches only the top-level terms of the field's term set. Null when the term is
        /// absent or anything fails.
        /// </summary>
        public static Term GetTermInFieldTermSet(ClientContext context, string fieldName, string termName)
        {
            Term fieldTerm = null;
            ITranslationManager translationManager = Ioc.Resolve<ITranslationManager>();
            try
            {
                TermStore store = TaxonomySession.GetTaxonomySession(context).GetDefaultSiteCollectionTermStore();
                context.Load(store, s => s.Id, s => s.DefaultLanguage);
                context.ExecuteQueryRetry();

                TermSet fieldTermSet = GetFieldTermSet(context, fieldName);
                if (fieldTermSet != null)
                {
                    fieldTerm = fieldTermSet.Terms.GetByName(translationManager.Translate(termName, (uint)store.DefaultLanguage, true));
                    context.Load(fieldTerm);
                    context.ExecuteQueryRetry();
                    if (fieldTerm != null && fieldTerm.ServerObjectIsNull.Value)
                    {
                        fieldTerm = null;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }

            return fieldTerm;
        }



        /// <summary>
        /// Get-or-create for a top-level term in a field's term set, using the translated name. A
        /// failed lookup falls through to creation. A failed creation leaves the result null.
        /// </summary>
        public static Term CreateTermInFieldTermSet(ClientContext context, string fieldName, string termName)
        {
            Term fieldTerm = null;
            ITranslationManager translationManager = Ioc.Resolve<ITranslationManager>();
            try
            {
                TermStore store = TaxonomySession.GetTaxonomySession(context).GetDefaultSiteCollectionTermStore();
                context.Load(store, s => s.Id, s => s.DefaultLanguage);
                context.ExecuteQueryRetry();
                string translatedTermName = translationManager.Translate(termName, (uint)store.DefaultLanguage, true);

                TermSet fieldTermSet = GetFieldTermSet(context, fieldName);
                if (fieldTermSet != null)
                {

                    // Since TermSets.GetByName does not work when the terms are not synchronized (Enterprise keywords) we need another approach.
                    // Check if the term exists in the term set
                    try
                    {
                        // A lookup exception is caught here rather than by the outer handler, so
                        // that a missing term still reaches the create step.
                        Term existingTerm = fieldTermSet.Terms.GetByName(translatedTermName);
                        context.Load(existingTerm);
                        context.ExecuteQueryRetry();
                        if (existingTerm != null && !existingTerm.ServerObjectIsNull.Value)
                        {
                            fieldTerm = existingTerm;
                        }
                    }
                    catch (Exception)
                    {

                    }

                    if (fieldTerm == null)
                    {
                        try
                        {
                           Term newTerm = fieldTermSet.CreateTerm(translationManager.Translate(termName, (uint)store.DefaultLanguage, true), store.DefaultLanguage, Guid.NewGuid());
                            context.Load(newTerm);
                            context.ExecuteQueryRetry();
                            if (newTerm != null && !newTerm.ServerObjectIsNull.Value)
                            {
                                fieldTerm = newTerm;
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }

                }
            }
            catch (Exception)
            {
                return null;
            }

            return fieldTerm;
        }

        #endregion



        #region DateTime Utilities

        /// <summary>
        /// Tries three parsers in order and returns the first success, or null when none succeeds.
        /// First is the exact invariant pattern "M/d/yyyy hh:mm:ss tt". Second is the current
        /// culture with RoundtripKind, so a trailing "Z" yields a UTC value. Third is the culture
        /// named by cultureInfoString.
        /// </summary>
        public static DateTime? DateTimeParseUtilities(string dateString, string cultureInfoString)// Utility function for parsing dates and times that cannot otherwise be understood.
        {
            try
            {
                //We need to check the current format, since sometimes dates will be shown as yyyy-MM-ddTHH:mm:ssZ.
                if (DateTime.TryParseExact(dateString, "M/d/yyyy hh:mm:ss tt", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result) ||
                    DateTime.TryParse(dateString, null, DateTimeStyles.RoundtripKind, out result) ||
                    DateTime.TryParse(dateString, new CultureInfo(cultureInfoString), DateTimeStyles.None, out result))
                {
                    return result;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return null;
        }

        #endregion


        /// <summary>
        /// Lists the original path followed by one variant per allowed size, each with "_size"
        /// inserted before the file extension. For example, "/img/a.jpg" with sizes 200 and 400
        /// gives "/img/a.jpg", "/img/a_200.jpg", "/img/a_400.jpg". Null or empty input gives null.
        /// </summary>
        public static List<string> GetAllImageVariantPaths(string originalPath)
        {
            if (originalPath == null || originalPath == string.Empty)
            {
                return null;
            }

            IAppSettingsManager appSettingsManager = Ioc.Resolve<IAppSettingsManager>();

            List<string> urlList = new List<string>() { originalPath };


            foreach (var size in appSettingsManager.AllowedFileSizes)
            {
                // The extension is searched for only in the file name, so dots in folder names are
                // ignored. A name without a dot gets the suffix at the end, for example "/img/a" →
                // "/img/a_200".
                string fileName = originalPath.Substring(originalPath.LastIndexOf("/") + 1);
                int extensionStart = fileName.LastIndexOf('.') < 0 ? fileName.Length : fileName.LastIndexOf('.');

                //Creating the image url that tells the api what size we want.
                string imageVariantPath = fileName.Insert(extensionStart, "_" + size);

                string imageUrl = originalPath.Remove(originalPath.LastIndexOf("/") + 1) + imageVariantPath;
                urlList.Add(imageUrl);
            }

            return urlList;
        }


        #region Noticeboard

        /// <summary>
        /// Reads two noticeboard settings from the configuration XML. It returns a duration only
        /// when the flag is "true" (case-insensitive) and the minutes parse to a positive integer;
        /// otherwise it returns null. Both elements must exist, or reading Value throws.
        /// </summary>
        public static CacheDuration.CacheTimeSpan GetNoticeboardCustomCacheExpireTime()
        {
            IConfigurationManager configurationManager = Ioc.Resolve<IConfigurationManager>();
            string useCustomCacheExpireTimeStr = configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/UseCustomCacheExpireTime").Value;
            CacheDuration.CacheTimeSpan customCacheDuration = null;
            if (useCustomCacheExpireTimeStr.Equals("true", StringComparison.CurrentCultureIgnoreCase))
            {
                if (int.TryParse(configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/CustomCacheExpireTime").Value, out int minutesToExpiresCache))
                {
                    if (minutesToExpiresCache > 0)
                    {
                        // The TimeSpan constructor carries excess minutes into hours, so "90"
                        // becomes 1 hour 30 minutes.
                        customCacheDuration = CacheDuration.Custom(new TimeSpan(0, minutesToExpiresCache, 0));
                    }                        
                }
            }
            return customCacheDuration;
        }

        #endregion
    }
}
