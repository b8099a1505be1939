/*
 * Gives the current user's Meldevia roles and tests them against a list of roles.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IRightsManager
    {
        IEnumerable<MeldeviaRole> GetCurrentUserRoles();
        bool IsCurrentUserInAnyMeldeviaRole(params MeldeviaRole[] roles);
    }
}
