/*
 * Entity classes for the Meldevia database: Omnia settings, stored configuration XML with its
 * version, principals with their group links, role assignments by principal id, and the version
 * status of site collections.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Briretro.DAL.EF.DAL
{
    public class OmniaSetting
    {
        public int Id { get; set; }
        public string OmniaUrl { get; set; }
        public string OmniaAdminUrl { get; set; }
        public string ExtendedProperties { get; set; }
    }

    public class MeldeviaConfiguration
    {
        public int Id { get; set; }
        public string Xml { get; set; }
        public string Version { get; set; }
        public DateTime Created { get; set; }
    }

    public enum PrincipalType
    {
        User,
        Group,
        SharePointGroup
    }

    /// <summary>
    /// A user or a group. Groups holds the groups a principal belongs to, and
    /// EnsurePrincipalGroupsFilter keeps it in line with the token's claims. Both collections start
    /// empty and are virtual, so Entity Framework can proxy them.
    /// </summary>
    public class Principal
    {
        public int PrincipalID { get; set; }
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string GroupId { get; set; }
        public PrincipalType Type { get; set; }
        public string LanguageTag { get; set; }
        public virtual ICollection<Principal> Groups { get; set; } = new List<Principal>();
        public virtual ICollection<Principal> Members { get; set; } = new List<Principal>();
    }

    /// <summary>
    /// Links a role name to a principal by id rather than through a navigation property; Key marks
    /// Id as the primary key.
    /// </summary>
    public class PrincipalRole
    {
        [Key]
        public int Id { get; set; }
        public int PrincipalID { get; set; }
        public string Role { get; set; }
    }

    public class Version_Sitecollections
    {
        public int Id { get; set; }
        public string Url { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
    }
}
