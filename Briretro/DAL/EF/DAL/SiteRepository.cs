/*
 * Entity classes for site repositories: the repository with its status, its config with role
 * definitions, and the web sites found in it. The foreign keys of these relations are shadow
 * columns named in MeldeviaContainer, not properties on these classes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    public enum RepositoryType
    {
        BusinessApp
    }

    /// <summary>
    /// Stored as ints 0 to 5 in member order.
    /// </summary>
    public enum RepositoryStatus
    {
        CreatingSiteCollection,
        ActivatingFeature,
        ActivatingPublishing,
        InstallingSitecollection,
        CreatingSite,
        Installed
    }

    public class RepositoryConfig
    {
        public int Id { get; set; }
        public bool EnablePublishing { get; set; }
        public bool? ExternalSharing { get; set; }
        public int LCID { get; set; }
        public virtual ICollection<RepositoryRoleDefinition> RoleDefinitions { get; set; } = new List<RepositoryRoleDefinition>();
    }

    public class RepositoryRoleDefinition
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>The names of the PermissionKind values the role grants, separated by ','.</summary>
        public string BasePermissions { get; set; }
    }

    public class SiteRepository
    {
        public int Id { get; set; }
        public string Url { get; set; }
        public RepositoryType Type { get; set; }
        public RepositoryStatus Status { get; set; }
        public virtual RepositoryConfig RepositoryConfig { get; set; }

        // The database keeps the local time: SQLite's EF provider has no DateTimeOffset column.
        [Column("StatusLastChanged")]
        public DateTime StatusLastChangedLocal { get; set; }

        /// <summary>
        /// Not mapped, so queries must use StatusLastChangedLocal.
        /// </summary>
        [NotMapped]
        public DateTimeOffset StatusLastChanged
        {
            // The implicit conversion treats the stored Unspecified-kind value as local time, so
            // on a +01:00 machine a stored 08:00 reads back as 08:00 +01:00.
            get { return StatusLastChangedLocal; }
            // On that machine, setting 10:00 +03:00 stores 08:00.
            set { StatusLastChangedLocal = value.LocalDateTime; }
        }
    }

    public class SiteRepositoryWebSite
    {
        public int Id { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Required; held in column RepositoryId, as mapped in MeldeviaContainer.
        /// </summary>
        public virtual SiteRepository Repository { get; set; }
        public Guid SharePointWebId { get; set; }
        public DateTime LastChecked { get; set; }
    }
}
