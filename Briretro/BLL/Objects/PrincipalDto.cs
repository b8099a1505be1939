/*
 * A transfer copy of a Principal entity's scalar fields. The parameterless constructor leaves
 * every field at its default, and EnsurePrincipalGroupsFilter fills such an instance through an
 * object initializer.
 */
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Objects
{
    public class PrincipalDto
    {
        public PrincipalDto()
        {
        }

        /// <summary>
        /// Copies the scalar fields only, so the Groups and Members collections of Principal are
        /// not carried over. A null principal throws on the first access.
        /// </summary>
        public PrincipalDto(Principal principal)
        {
            PrincipalID = principal.PrincipalID;
            LoginName = principal.LoginName;
            DisplayName = principal.DisplayName;
            Email = principal.Email;
            GroupId = principal.GroupId;
            Type = principal.Type;
            LanguageTag = principal.LanguageTag;
        }

        public int PrincipalID { get; set; }
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string GroupId { get; set; }
        public PrincipalType Type { get; set; }
        public string LanguageTag { get; set; }
    }
}
