/*
 * Defines the response shape for a single site. It carries the site's SharePoint web, group and
 * team identifiers, its status and who last changed it, its type and instance, metadata values
 * with their definitions, and roles with their principals. Nested classes hold the sub-objects,
 * and the three collections start empty.
 */
using BusinessApp.Model;
using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace BusinessApp.AppService.V2.ResponseModels
{
    public class SiteResult
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Guid? SharePointWebId { get; set; }
        public string SharePointWebUrl { get; set; }
        public WebStatus SharePointWebStatus { get; set; }
        public PrincipalDto StatusLastChangedBy { get; set; }
        public DateTimeOffset StatusLastChanged { get; set; }
        public SiteTypeResult SiteType { get; set; }
        public bool IsFavourite { get; set; }
        public InstanceResult Instance { get; set; }
        public Guid? O365GroupId { get; set; }
        public string O365GroupUrl { get; set; }
        public Guid? TeamId { get; set; }
        public string TeamUrl { get; set; }
        public string ModernSiteUrl { get; set; }
        /// <summary>
        /// The collections are initialized so callers can Add to them directly without a null
        /// check.
        /// </summary>
        public ICollection<MetadataResult> Metadata { get; set; } = new List<MetadataResult>();
        public ICollection<RoleResult> Roles { get; set; } = new List<RoleResult>();
        public ICollection<CurrentUserRoleResult> CurrentUserRoles { get; set; } = new List<CurrentUserRoleResult>();

        public class InstanceResult
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public class WebStatus
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public class SiteTypeResult
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        public class MetadataResult
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public object Value { get; set; }
            public MetadataDefinitionResult Definition { get; set; }
            public bool HideOnDisplayForm { get; set; }
            public bool HideOnEditForm { get; set; }
            public bool HideOnNewForm { get; set; }
        }

        /// <summary>
        /// The definition is itself a dictionary, so its entries become the JSON object's keys. The
        /// three JsonIgnore properties hold values for server-side use and are left out of the
        /// JSON.
        /// </summary>
        public class MetadataDefinitionResult : Dictionary<string, object>
        {
            [Newtonsoft.Json.JsonIgnore]
            internal string InternalName { get; set; }
            [Newtonsoft.Json.JsonIgnore]
            internal string Type { get; set; }
            [Newtonsoft.Json.JsonIgnore]
            internal int SortOrder { get; set; }
        }
        public class RoleResult
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string InternalName { get; set; }

            public bool HideOnDisplayForm { get; set; }
            public bool HideOnEditForm { get; set; }
            public bool HideOnNewForm { get; set; }

            public bool CanEditMetadata { get; set; }
            public bool CanAssignRoles { get; set; }
            public bool CanReadNoticeboard { get; set; }
            public bool CanWriteNoticeboard { get; set; }

            /// <summary>
            /// AllowPersons and AllowGroups are combined into AllowedPrincipalTypes below, and both
            /// are still serialized alongside the derived string.
            /// </summary>
            public bool AllowMultiple { get; set; }
            public bool AllowPersons { get; set; }
            public bool AllowGroups { get; set; }

            public string AllowedPrincipalTypes
            {
                get
                {
                    // When groups and persons are both allowed the result is all. When groups are
                    // not allowed the result is users whatever AllowPersons is, so both false also
                    // reads users. Otherwise the result is groups.
                    return (AllowGroups && AllowPersons) ? "all" : (!AllowGroups) ? "users" : "groups";
                }
            }

            public bool AllowInternals { get; set; }
            public bool AllowExternals { get; set; }

            public string AllowedPrincipalDomains
            {
                get
                {
                    // Domains follow the same pattern. Both allowed gives all. Externals not
                    // allowed gives internals, even when AllowInternals is false. Otherwise the
                    // result is externals.
                    return (AllowExternals && AllowInternals) ? "all" : (!AllowExternals) ? "internals" : "externals";
                }
            }

            public int SortOrder { get; set; }
            /// <summary>
            /// Starts empty so principals can be appended without a null check.
            /// </summary>
            public ICollection<PrincipalDto> Principals { get; set; } = new List<PrincipalDto>();
        }

        public class CurrentUserRoleResult
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }
    }
}
