/*
 * Collects the role names stored for a user's principal, for its groups and for the everyone
 * principal, then parses them into MeldeviaRole values. It relies on PrincipalManager to find or
 * create the current principal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Meldevia roles are given to principals in the database: a user has the roles of its own principal,
    /// of the groups it is a member of and of the default principal (everyone).
    /// </summary>
    public class RightsManager : IRightsManager
    {
        private readonly IPrincipalManager _principalManager;
        private readonly IUnitOfWork _unitOfWork;

        public RightsManager(IPrincipalManager principalManager, IUnitOfWork unitOfWork)
        {
            _principalManager = principalManager;
            _unitOfWork = unitOfWork;
        }

        public IEnumerable<MeldeviaRole> GetCurrentUserRoles()
        {
            var principal = _principalManager.GetCurrentPrincipal();
            // Anonymous callers get no roles at all, not even those given to everyone.
            if (principal == null)
            {
                return Enumerable.Empty<MeldeviaRole>();
            }
            // Only the groups reachable through the principal's Groups navigation are included.
            // Groups of those groups are not followed.
            var principalIds = _unitOfWork.GetRepository<Principal>().Query()
                .Where(x => x.PrincipalID == principal.PrincipalID)
                .SelectMany(x => x.Groups.Select(g => g.PrincipalID))
                .ToList();
            principalIds.Add(principal.PrincipalID);
            principalIds.Add(_principalManager.DefaultPrincipalId);
            var roleNames = _unitOfWork.GetRepository<PrincipalRole>().Query()
                .Where(x => principalIds.Contains(x.PrincipalID))
                .Select(x => x.Role)
                .ToList();
            // A stored role name that does not parse into MeldeviaRole is dropped. A role granted
            // through more than one principal appears only once.
            return roleNames
                .Select(x => Enum.TryParse(x, out MeldeviaRole role) ? (MeldeviaRole?)role : null)
                .Where(x => x.HasValue)
                .Select(x => x.Value)
                .Distinct()
                .ToList();
        }

        public bool IsCurrentUserInAnyMeldeviaRole(params MeldeviaRole[] roles)
        {
            // Gives false when no roles are passed in or when the user has none.
            return GetCurrentUserRoles().Intersect(roles).Any();
        }
    }
}
