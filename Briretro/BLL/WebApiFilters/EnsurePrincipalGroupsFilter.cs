/*
 * Runs before each Web API action it is applied to and resolves IPrincipalManager and IUnitOfWork
 * from the request's dependency scope. Each "groups" claim value becomes a group principal through
 * EnsurePrincipal. The user's stored Groups collection is then made to match that list and saved.
 * Requests with no current principal pass through unchanged.
 */
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;

namespace Briretro.BLL.WebApiFilters
{
    /// <summary>
    /// Keeps the group memberships of the signed-in user's principal as the "groups" claims of its token say,
    /// unless the action has [DisablePrincipalGroupsFilter].
    /// </summary>
    public class EnsurePrincipalGroupsFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            if (actionContext.ActionDescriptor.GetCustomAttributes<DisablePrincipalGroupsFilterAttribute>().Any())
            {
                return;
            }
            var scope = actionContext.Request.GetDependencyScope();
            var principalManager = (IPrincipalManager)scope.GetService(typeof(IPrincipalManager));
            var current = principalManager.GetCurrentPrincipal();
            if (current == null)
            {
                return;
            }
            // Gives an empty list when the token has no groups claims; every membership that has a
            // GroupId is then removed from the user.
            var groupIds = ClaimsPrincipal.Current.FindAll("groups").Select(x => x.Value).ToList();
            // The group's login name is the fixed prefix followed by the claim value, and the
            // group id and display name are both the raw value.
            var groupPrincipalIds = groupIds
                .Select(x => principalManager.EnsurePrincipal(new PrincipalDto { LoginName = "c:0t.c|tenant|" + x, DisplayName = x, GroupId = x, Type = PrincipalType.Group }).PrincipalID)
                .ToList();
            var unitOfWork = (IUnitOfWork)scope.GetService(typeof(IUnitOfWork));
            var principal = unitOfWork.GetRepository<Principal>().Query().First(x => x.PrincipalID == current.PrincipalID);
            var groups = unitOfWork.GetRepository<Principal>().Query().Where(x => groupPrincipalIds.Contains(x.PrincipalID)).ToList();
            // Only memberships that have a GroupId are removed; groups without one are left as
            // they are. ToList copies the matches so the collection can be changed while looping.
            foreach (var group in principal.Groups.Where(x => x.GroupId != null && !groupPrincipalIds.Contains(x.PrincipalID)).ToList())
            {
                principal.Groups.Remove(group);
            }
            // Principal does not override Equals, so Contains compares references to the entities
            // loaded through this unit of work.
            foreach (var group in groups.Where(x => !principal.Groups.Contains(x)))
            {
                principal.Groups.Add(group);
            }
            unitOfWork.SaveChanges();
        }
    }
}
