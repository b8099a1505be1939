using System;
using System.Collections.Generic;

namespace Manual.Objects
{
    /// <summary>A page version that the user marks as read: the page's list and item, its version ("2.0" or "2_0") and web.</summary>
    public class ManualDto
    {
        public string PageListId { get; set; }
        /// <summary>
        /// The list item id, not the page's unique id that ManualPageRead stores.
        /// </summary>
        public string PageId { get; set; }
        /// <summary>
        /// Only the part before the first dot or underscore is stored, e.g. "3_1" is stored as 3.
        /// </summary>
        public string PageVersion { get; set; }
        /// <summary>
        /// Empty means the context's own web.
        /// </summary>
        public string WebServerRelativeUrl { get; set; }
    }

    /// <summary>Which must-read pages the compliance report covers: those under SiteUrl (all when empty).</summary>
    public class ComplianceReportCriteria
    {
        /// <summary>
        /// A null criteria object or an empty SiteUrl covers every page that search finds.
        /// </summary>
        public string SiteUrl { get; set; }
    }

    /// <summary>A must-read page with the number of users who must read it and those who have not read its current version.</summary>
    public class ComplianceReportPageInfo
    {
        public string WebTitle { get; set; }
        public string PageName { get; set; }
        public string PageUrl { get; set; }
        public string PageVersion { get; set; }
        public DateTime PageLastModified { get; set; }
        public int NeedReadUsersCount { get; set; }
        public List<ComplianceReportUser> NotReadUsers { get; set; } = new List<ComplianceReportUser>();
    }

    /// <summary>A user who must read a page: why (the user or groups named on the page) and the major version last read.</summary>
    public class ComplianceReportUser
    {
        public string DisplayName { get; set; }
        public string AccountName { get; set; }
        public List<string> Reasons { get; set; } = new List<string>();
        /// <summary>
        /// Null when the user never marked the page as read.
        /// </summary>
        public int? VersionRead { get; set; }
    }
}
