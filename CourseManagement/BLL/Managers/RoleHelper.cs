/*
 * Resolves course roles by internal name and checks or lists their members. Role names are built
 * from a DefaultRole member with a fixed prefix and compared case-insensitively with
 * SiteRoleDto.InternalName. The first matching role is used.
 */
using BusinessApp.BLL.Objects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CourseManagement.BLL.Managers
{
    public class RoleHelper
    {
        public enum DefaultRole
        {
            RelevantFor,
            Mandatory,
            Organizer,
            Teacher,
            Participants,
            VisibleFor,
            WaitingList,
            Attended
        }

        public enum PermissionMask : ulong
        {
            fullControl = 4611688150861814783,
            designer = 1856438737919,
            contributer = 1856436900591,
            limitedRead = 196641
        }

        public static string GetInternalRoleName(RoleHelper.DefaultRole role)
        {
            // Uses the same prefix text as MetadataHelper.AppPrefix, written inline; for example,
            // Teacher gives W365CM_Teacher.
            return string.Format("W365CM_{0}", role);
        }

        /// <summary>
        /// When no role matches, the overload below receives null and returns false.
        /// </summary>
        public static bool IsInSiteRole(int principalId, IEnumerable<SiteRoleDto> siteRoles, DefaultRole role)
        {
            string roleName = GetInternalRoleName(role);
            SiteRoleDto siteRole = siteRoles.FirstOrDefault(r => r.InternalName.Equals(roleName,
                                                    StringComparison.InvariantCultureIgnoreCase));
            return IsInSiteRole(principalId, siteRole);
        }

        /// <summary>
        /// Returns false for a null role, a null principal list, or no principal with the given id.
        /// </summary>
        public static bool IsInSiteRole(int principalId, SiteRoleDto siteRole)
        {
            bool isInRole = false;
            if (siteRole != null)
            {
                if (siteRole.Principals != null)
                {
                    foreach (SiteRolePrincipalDto p in siteRole.Principals)
                    {
                        if (p.Id == principalId)
                        {
                            isInRole = true;
                            break;
                        }
                    }
                }
            }
            return isInRole;
        }

        /// <summary>
        /// Returns null, not an empty sequence, when the role is missing or has no principal list,
        /// so callers must check before enumerating.
        /// </summary>
        public static IEnumerable<SiteRolePrincipalDto> GetSiteRolePrincipals(IEnumerable<SiteRoleDto> siteRoles, DefaultRole role)
        {
            string roleName = GetInternalRoleName(role);
            SiteRoleDto siteRole = siteRoles.FirstOrDefault(r => r.InternalName.Equals(roleName,
                                                    StringComparison.InvariantCultureIgnoreCase));
            return siteRole?.Principals;
        }
    }
}
