using System.Collections.Generic;

namespace Briretro.BLL.Objects
{
    /// <summary>
    /// Returns fixed groupings of MeldeviaRole values, one for module work and one for
    /// administration.
    /// </summary>
    public static class Permissions
    {
        /// <summary>
        /// Three module roles, returned in a new array on each call.
        /// </summary>
        public static IEnumerable<MeldeviaRole> GetMeldeviaModuleRoles()
        {
            return new[] { MeldeviaRole.Modules_Global_Any, MeldeviaRole.MeldeviaCustomModuleManager, MeldeviaRole.MeldeviaPageManagment };
        }

        /// <summary>
        /// Four admin roles: both Admin_ roles plus the tenant and site admin roles.
        /// </summary>
        public static IEnumerable<MeldeviaRole> GetMeldeviaAdminRoles()
        {
            return new[] { MeldeviaRole.Admin_Global_Admin, MeldeviaRole.Admin_Sitecollections_Admin, MeldeviaRole.MeldeviaTenantAdmin, MeldeviaRole.MeldeviaSiteAdmin };
        }
    }
}
