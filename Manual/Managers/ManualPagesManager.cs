using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Briretro.BLL.Factories;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Manual.Models;
using Manual.Objects;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Query;
using Principal = Briretro.DAL.EF.DAL.Principal;

namespace Manual.Managers
{
    /// <summary>
    /// The policy manual's pages in SharePoint: who must read a page (the users and groups of its field
    /// W365_ManualMustRead), the users' read marks of page versions (table ManualPageRead), page content and the
    /// compliance report of who has not read the current major version of the must-read pages.
    /// </summary>
    public class ManualPagesManager
    {
        /// <summary>
        /// Internal name of the page field that lists the users and groups who must read the page.
        /// </summary>
        public const string MustReadField = "W365_ManualMustRead";
        /// <summary>
        /// Prefix of a claims login. ToLoginName adds it to a bare name. MustReadUsers treats a
        /// named entry whose login starts with it as a user, not a directory group.
        /// </summary>
        private const string UserLoginPrefix = "i:0#.f|membership|";
        /// <summary>
        /// GetPolicyContent matches this as a prefix, so content types derived from it are treated
        /// as publishing pages too.
        /// </summary>
        private const string PublishingPageContentType = "0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF39";
        /// <summary>
        /// The trailing * makes each id a prefix match, so pages of content types derived from
        /// either one are found as well.
        /// </summary>
        private const string ManualPagesQuery = "(contenttypeid:\"0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF3900E1A7B5EB4F6D4536ABA24236F66055A100543F47658363410F8DC099AA3188F089*\" OR contenttypeid:\"0x0101009D1CB255DA76424F860D91F20E6C41180077C2F34598E1437D8981D9B61DEB6DD100C73BD40873554BD294C3491242583F33*\")";

        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IPrincipalManager _principalManager;
        private readonly IUserInfo _userInfo;

        public ManualPagesManager(ISharepointContextFactory sharepointContextFactory, IUnitOfWork unitOfWork, IPrincipalManager principalManager, IUserInfo userInfo)
        {
            _sharepointContextFactory = sharepointContextFactory;
            _unitOfWork = unitOfWork;
            _principalManager = principalManager;
            _userInfo = userInfo;
        }

        /// <summary>Whether the signed-in user must read the page (named on it, or through a group) and has not read its current major version.</summary>
        public bool CanMarkAsRead(ClientContext clientContext, string pageListId, string pageId, string webServerRelativeUrl, string SPHostUrl)
        {
            // Loads the item fields and the file's major version in one round trip, before
            // MustReadUsers reads them.
            var web = OpenWeb(clientContext, webServerRelativeUrl, SPHostUrl);
            var item = web.Lists.GetById(new Guid(pageListId)).GetItemById(pageId);
            clientContext.Load(item, i => i[MustReadField], i => i["UniqueId"]);
            clientContext.Load(item.File, f => f.MajorVersion);
            clientContext.ExecuteQueryRetry();

            var readers = MustReadUsers(clientContext, web, item);
            var login = ToLoginName(_userInfo.LoginName);
            // A user who is not required to read the page gets false, whether or not they have
            // read it.
            if (!readers.ContainsKey(login))
            {
                return false;
            }
            // UniqueId arrives braced and in any case. Trimming and lowering makes it match the
            // PageId that MarkPageAsRead stores.
            var uniqueId = Convert.ToString(item["UniqueId"]).Trim('{', '}').ToLowerInvariant();
            // An empty login means the signed-in user. A mark at this major version or a later one
            // counts as read; an older mark does not.
            return !GetReadPages("").Exists(x => x.PageId == uniqueId && x.PageVersion >= item.File.MajorVersion);
        }

        /// <summary>Marks the page as read by the signed-in user at the major version of the page version given.</summary>
        public void MarkPageAsRead(ClientContext clientContext, ManualDto manualDto)
        {
            // An empty web URL uses the context's own web.
            var web = string.IsNullOrEmpty(manualDto.WebServerRelativeUrl) ? clientContext.Web : clientContext.Site.OpenWeb(manualDto.WebServerRelativeUrl);
            var item = web.Lists.GetById(new Guid(manualDto.PageListId)).GetItemById(manualDto.PageId);
            clientContext.Load(item, i => i["UniqueId"]);
            clientContext.ExecuteQueryRetry();

            var principal = _principalManager.GetCurrentPrincipal();
            _unitOfWork.GetRepository<ManualPageRead>().Add(new ManualPageRead
            {
                PrincipalID = principal.PrincipalID,
                PageListId = manualDto.PageListId.ToLowerInvariant(),
                PageId = Convert.ToString(item["UniqueId"]).Trim('{', '}').ToLowerInvariant(),
                PageVersion = int.Parse(manualDto.PageVersion.Replace("_", ".").Split('.')[0]),
                Created = DateTime.UtcNow
            });
            // Each call adds a new row, even if the page was marked before. Readers use Exists or
            // Max, so repeated marks do no harm.
            _unitOfWork.SaveChanges();
        }

        /// <summary>The read marks of a user (login name; empty: the signed-in user): the page's unique id and the major version read.</summary>
        public List<ManualPageRead> GetReadPages(string loginName)
        {
            // A login may match several principals. The Contains below runs as a subquery, not as
            // a list in memory.
            var login = ToLoginName(string.IsNullOrEmpty(loginName) ? _userInfo.LoginName : loginName);
            var principalIds = _unitOfWork.GetRepository<Principal>().Query().Where(x => x.LoginName == login).Select(x => x.PrincipalID);
            return _unitOfWork.GetRepository<ManualPageRead>().Query().Where(x => principalIds.Contains(x.PrincipalID)).ToList();
        }

        /// <summary>
        /// The names by which a page's must-read and relevant-for columns may name the user, as search gives them: the
        /// user's e-mail, the titles of the user's SharePoint groups in the current site, and the names of the groups the
        /// user's principal is a member of and of the default principal (everyone).
        /// </summary>
        public IEnumerable<string> GetUserGroups(string loginName)
        {
            var login = ToLoginName(loginName);
            var names = new List<string>();
            using (var clientContext = _sharepointContextFactory.GetClientContext())
            {
                // EnsureUser resolves the login and adds it to the site's users if it is not there
                // yet.
                var user = clientContext.Web.EnsureUser(login);
                var groups = clientContext.Web.SiteGroups;
                clientContext.Load(user, u => u.Email);
                clientContext.Load(groups);
                clientContext.ExecuteQueryRetry();
                var members = groups.ToDictionary(x => x.Title, x => x.Users);
                // A group's users can only be queued once the groups are loaded. All of them are
                // fetched in one second round trip.
                members.Values.ToList().ForEach(x => clientContext.Load(x));
                clientContext.ExecuteQueryRetry();
                names.Add(user.Email);
                // Group membership is matched on the login, ignoring case.
                names.AddRange(members.Where(x => x.Value.Any(u => string.Equals(u.LoginName, login, StringComparison.OrdinalIgnoreCase))).Select(x => x.Key));
            }
            var principals = _unitOfWork.GetRepository<Principal>().Query();
            names.AddRange(principals.Where(x => x.LoginName == login).SelectMany(x => x.Groups.Select(g => g.DisplayName)).ToList());
            // The default principal's name is always added, so every user matches pages that name
            // it.
            names.AddRange(principals.Where(x => x.PrincipalID == _principalManager.DefaultPrincipalId).Select(x => x.DisplayName).ToList());
            // Blank names, such as a user without an e-mail, are dropped. Names that differ only
            // in case collapse to one.
            return names.Where(x => !string.IsNullOrEmpty(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>A policy page's title and content: the page content of a publishing page, else the canvas of a site page.</summary>
        public ManualContent GetPolicyContent(string webUrl, string pageUrl)
        {
            using (var clientContext = _sharepointContextFactory.GetClientContext(webUrl))
            {
                // An absolute URL is reduced to its path; a relative one is used as given.
                var serverRelativeUrl = Uri.IsWellFormedUriString(pageUrl, UriKind.Absolute) ? new Uri(pageUrl).AbsolutePath : pageUrl;
                // The path is percent-encoded, so "%20" must become a space before the file
                // lookup.
                var item = clientContext.Web.GetFileByServerRelativeUrl(Uri.UnescapeDataString(serverRelativeUrl)).ListItemAllFields;
                clientContext.Load(item, i => i["Title"], i => i["ContentTypeId"]);
                clientContext.ExecuteQueryRetry();
                // This needs a second round trip, because the content field to load depends on the
                // content type.
                var contentField = item["ContentTypeId"].ToString().StartsWith(PublishingPageContentType, StringComparison.OrdinalIgnoreCase) ? "PublishingPageContent" : "CanvasContent1";
                clientContext.Load(item, i => i[contentField]);
                clientContext.ExecuteQueryRetry();
                return new ManualContent { Title = Convert.ToString(item["Title"]), Content = Convert.ToString(item[contentField]) };
            }
        }

        /// <summary>
        /// For each must-read page under the criteria's site: how many users must read it, and those who have not read
        /// its current major version, with the reasons (the user or groups named on the page) and the version they read.
        /// </summary>
        public IEnumerable<ComplianceReportPageInfo> GetComplianceReport(ComplianceReportCriteria criteria)
        {
            var report = new List<ComplianceReportPageInfo>();
            IEnumerable<IDictionary<string, object>> rows;
            using (var clientContext = _sharepointContextFactory.GetAppOnlyClientContext())
            {
                var query = new KeywordQuery(clientContext)
                {
                    QueryText = (string.IsNullOrEmpty(criteria?.SiteUrl) ? "" : "path:\"" + criteria.SiteUrl.TrimEnd('/') + "/\" ") + ManualPagesQuery,
                    RowLimit = 500,
                    TrimDuplicates = false
                };
                foreach (var property in new[] { "Title", "Path", "SPWebUrl", "ListId", "ListItemID" })
                {
                    query.SelectProperties.Add(property);
                }
                var results = new SearchExecutor(clientContext).ExecuteQuery(query);
                // SearchExecutor only queues the query. The results are filled in by this round
                // trip.
                clientContext.ExecuteQueryRetry();
                rows = results.Value[0].ResultRows;
            }

            // All read marks are loaded once with their logins, then filtered in memory for each
            // page.
            var reads = _unitOfWork.GetRepository<ManualPageRead>().Query()
                .Join(_unitOfWork.GetRepository<Principal>().Query(), r => r.PrincipalID, p => p.PrincipalID, (r, p) => new { p.LoginName, r.PageId, r.PageVersion })
                .ToList();
            foreach (var row in rows)
            {
                // Each result can live in a different web, so each gets a context for its own web.
                using (var clientContext = _sharepointContextFactory.GetAppOnlyClientContext((string)row["SPWebUrl"]))
                {
                    var web = clientContext.Web;
                    var item = web.Lists.GetById(new Guid(Convert.ToString(row["ListId"]))).GetItemById(Convert.ToString(row["ListItemID"]));
                    clientContext.Load(web, w => w.Title);
                    clientContext.Load(item, i => i[MustReadField], i => i["UniqueId"], i => i["Title"], i => i["FileLeafRef"]);
                    clientContext.Load(item.File, f => f.MajorVersion, f => f.MinorVersion, f => f.TimeLastModified);
                    clientContext.ExecuteQueryRetry();

                    var readers = MustReadUsers(clientContext, web, item);
                    // Pages with no users who must read them are left out of the report.
                    if (readers.Count == 0)
                    {
                        continue;
                    }
                    var uniqueId = Convert.ToString(item["UniqueId"]).Trim('{', '}').ToLowerInvariant();
                    var page = new ComplianceReportPageInfo
                    {
                        WebTitle = web.Title,
                        PageName = string.IsNullOrEmpty(Convert.ToString(item["Title"])) ? Convert.ToString(item["FileLeafRef"]) : Convert.ToString(item["Title"]),
                        PageUrl = (string)row["Path"],
                        PageVersion = item.File.MajorVersion + "." + item.File.MinorVersion,
                        PageLastModified = item.File.TimeLastModified,
                        NeedReadUsersCount = readers.Count
                    };
                    foreach (var reader in readers.Values.OrderBy(x => x.DisplayName))
                    {
                        // The highest major version this user read the page at; null when never
                        // read.
                        reader.VersionRead = reads.Where(x => x.PageId == uniqueId && string.Equals(x.LoginName, reader.AccountName, StringComparison.OrdinalIgnoreCase))
                            .Select(x => (int?)x.PageVersion).Max();
                        // The null check is needed because a lifted comparison with null is false
                        // and would hide unread users.
                        if (reader.VersionRead == null || reader.VersionRead < item.File.MajorVersion)
                        {
                            page.NotReadUsers.Add(reader);
                        }
                    }
                    report.Add(page);
                }
            }
            return report;
        }

        /// <summary>
        /// The users who must read a loaded page item, by login name, with the reasons: a user named on the page, the
        /// SharePoint groups and the directory groups (principal groups) named on it that the user is a member of.
        /// </summary>
        private Dictionary<string, ComplianceReportUser> MustReadUsers(ClientContext clientContext, Web web, ListItem item)
        {
            var readers = new Dictionary<string, ComplianceReportUser>(StringComparer.OrdinalIgnoreCase);
            var value = item[MustReadField];
            // The field may hold one lookup value, an array of them or nothing. Nothing gives no
            // readers.
            var entries = value as FieldLookupValue[] ?? (value is FieldLookupValue single ? new[] { single } : new FieldLookupValue[0]);
            var groups = web.SiteGroups;
            // The site groups are loaded so an entry can be told apart as a group or a user by its
            // lookup id.
            clientContext.Load(groups);
            clientContext.ExecuteQueryRetry();
            var groupMembers = new List<KeyValuePair<string, UserCollection>>();
            var named = new List<KeyValuePair<string, User>>();
            foreach (var entry in entries)
            {
                var group = groups.FirstOrDefault(x => x.Id == entry.LookupId);
                if (group != null)
                {
                    clientContext.Load(group.Users);
                    groupMembers.Add(new KeyValuePair<string, UserCollection>(group.Title, group.Users));
                    continue;
                }
                var user = web.GetUserById(entry.LookupId);
                clientContext.Load(user);
                named.Add(new KeyValuePair<string, User>(entry.LookupValue, user));
            }
            // One round trip loads the members of every named group and every named user.
            clientContext.ExecuteQueryRetry();

            // The first appearance of a login sets its display name. Later ones only add a reason,
            // so a user in two named groups gets both.
            Action<string, string, string> add = (login, title, reason) =>
            {
                if (!readers.TryGetValue(login, out var reader))
                {
                    readers[login] = reader = new ComplianceReportUser { AccountName = login, DisplayName = title };
                }
                reader.Reasons.Add(reason);
            };
            foreach (var user in named)
            {
                if (user.Value.LoginName.StartsWith(UserLoginPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    add(user.Value.LoginName, user.Value.Title, user.Value.Title);
                    continue;
                }
                // Any other login is taken as a directory group. Its principal's user members come
                // from the database, with the page's label as the reason. No matching principal
                // adds nobody.
                var members = _unitOfWork.GetRepository<Principal>().Query().Where(x => x.LoginName == user.Value.LoginName)
                    .SelectMany(x => x.Members).Where(x => x.Type == PrincipalType.User).ToList();
                members.ForEach(x => add(x.LoginName, x.DisplayName, user.Key));
            }
            foreach (var group in groupMembers)
            {
                foreach (var member in group.Value)
                {
                    add(member.LoginName, member.Title, group.Key);
                }
            }
            return readers;
        }

        private static Web OpenWeb(ClientContext clientContext, string webServerRelativeUrl, string SPHostUrl)
        {
            // Uses the context's web when no web URL is given or the host URL already contains it.
            return string.IsNullOrEmpty(webServerRelativeUrl) || SPHostUrl.IndexOf(webServerRelativeUrl) != -1 ? clientContext.Web : clientContext.Site.OpenWeb(webServerRelativeUrl);
        }

        private static string ToLoginName(string loginName)
        {
            // A login containing "|" is already a claims login. A bare name is lowercased and
            // prefixed: "User1" becomes the prefix plus "user1".
            return loginName.Contains("|") ? loginName : UserLoginPrefix + loginName.ToLowerInvariant();
        }
    }
}
