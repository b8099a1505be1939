/*
 * Entity classes for site-collection install tasks, modern site-collection versions and web
 * applications.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    /// <summary>
    /// An install task of a site collection; Progress of Total, -1 when it failed.
    /// </summary>
    public class SitecollectionTaskQueue
    {
        public int Id { get; set; }
        public int SitecollectionID { get; set; }
        public int Progress { get; set; }
        public int Total { get; set; }
        public string Message { get; set; }
        public DateTime Queued { get; set; }
        public DateTime? Started { get; set; }
        public DateTime? Ended { get; set; }

        /// <summary>
        /// Computed in memory from Progress and not mapped, so LINQ to Entities must filter on
        /// Progress &lt; 0 instead.
        /// </summary>
        [NotMapped]
        public bool SiteCollectionHadProblems => Progress < 0;
    }

    public class Version_ModernSitecollections
    {
        public int Id { get; set; }
        public string Url { get; set; }
        public string SiteType { get; set; }
    }

    /// <summary>
    /// Maps to the table MeldeviaWebApplicationSet rather than to the class name.
    /// </summary>
    [Table("MeldeviaWebApplicationSet")]
    public class MeldeviaWebApplication
    {
        public int Id { get; set; }
        public string SiteName { get; set; }
        public string Status { get; set; }
        public DateTime Updated { get; set; }
    }
}
