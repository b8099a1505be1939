/*
 * Web API authorization filter for a controller or action. It resolves IRightsManager from the
 * request's dependency scope, asks whether the current user is in any of the given roles, and if
 * not sets a 403 response naming them, which stops the action from running.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Attributes
{
    /// <summary>
    /// Refuses (403) a user who has none of the roles.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class MeldeviaRoleMembersOnlyAttribute : AuthorizationFilterAttribute
    {
        public MeldeviaRoleMembersOnlyAttribute(params MeldeviaRole[] roles)
        {
            Roles = roles;
        }

        public MeldeviaRole[] Roles { get; }

        public override void OnAuthorization(HttpActionContext actionContext)
        {
            // The service comes from the request's own dependency scope, so it is resolved anew
            // for each request.
            var rightsManager = (IRightsManager)actionContext.Request.GetDependencyScope().GetService(typeof(IRightsManager));
            if (!rightsManager.IsCurrentUserInAnyMeldeviaRole(Roles))
            {
                actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Only members of these Meldevia roles may do this: " + string.Join(", ", Roles));
            }
        }
    }
}
