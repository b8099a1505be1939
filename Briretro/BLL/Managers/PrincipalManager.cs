/*
 * Maps the signed-in claims identity to a principal row in the database, adding the row the first
 * time that user is seen. The login name is built from the UPN in a fixed claims-style form, so
 * the same user always matches the same row. EnsurePrincipal looks a principal up by exact login
 * name, inserts and saves it when it is missing, and returns a DTO built from the stored row.
 */
using System.Linq;
using System.Security.Claims;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// The users and groups that Meldevia knows, in the database; the default principal (1) is everyone.
    /// </summary>
    public class PrincipalManager : IPrincipalManager
    {
        private const string MembershipPrefix = "i:0#.f|membership|";
        private readonly IUnitOfWork _unitOfWork;

        public PrincipalManager(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public int DefaultPrincipalId => 1;

        public string DefaultPrincipalLoginName => "c:0(.s|true";

        /// <summary>
        /// The principal of the signed-in user, added when it is new; null when nobody is signed in.
        /// </summary>
        public PrincipalDto GetCurrentPrincipal()
        {
            var identity = ClaimsPrincipal.Current?.Identity as ClaimsIdentity;
            // The UPN claim is preferred, and the identity name is the fallback. If neither is
            // present, the user is treated as not signed in.
            var upn = identity?.FindFirst(ClaimTypes.Upn)?.Value ?? identity?.Name;
            if (identity == null || !identity.IsAuthenticated || string.IsNullOrEmpty(upn))
            {
                return null;
            }
            return EnsurePrincipal(new PrincipalDto
            {
                LoginName = MembershipPrefix + upn.ToLowerInvariant(),
                DisplayName = identity.FindFirst("name")?.Value ?? upn,
                Email = upn,
                Type = PrincipalType.User
            });
        }

        public PrincipalDto EnsurePrincipal(PrincipalDto principalDto)
        {
            var repository = _unitOfWork.GetRepository<Principal>();
            // The match is on the exact login name. For an existing row, the DTO's other fields
            // are ignored and the stored values are returned.
            var principal = repository.Query().FirstOrDefault(x => x.LoginName == principalDto.LoginName);
            if (principal == null)
            {
                principal = new Principal
                {
                    LoginName = principalDto.LoginName,
                    DisplayName = principalDto.DisplayName,
                    Email = principalDto.Email,
                    GroupId = principalDto.GroupId,
                    Type = principalDto.Type,
                    LanguageTag = principalDto.LanguageTag
                };
                repository.Add(principal);
                _unitOfWork.SaveChanges();
            }
            return new PrincipalDto
            {
                PrincipalID = principal.PrincipalID,
                LoginName = principal.LoginName,
                DisplayName = principal.DisplayName,
                Email = principal.Email,
                GroupId = principal.GroupId,
                Type = principal.Type,
                LanguageTag = principal.LanguageTag ?? "en-us"
            };
        }
    }
}
