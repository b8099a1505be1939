using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Briretro.BLL.Attributes;
using Briretro.BLL.Factories;

namespace Briretro.BLL.WebApiFilters
{
    /// <summary>
    /// Refuses every route without [DisableValidateTokenCheck] unless the SharePoint context factory accepts the request's token.
    /// A valid token signs its user in on the routes with it too.
    /// </summary>
    public class ValidateTokenFilter : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            // The attribute on either the action or its controller counts as disabled.
            var disabled = actionContext.ActionDescriptor.GetCustomAttributes<DisableValidateTokenCheckAttribute>().Any()
                || actionContext.ControllerContext.ControllerDescriptor.GetCustomAttributes<DisableValidateTokenCheckAttribute>().Any();
            // A valid token signs its user in (principal and tenant) on every route; only the refusal can be disabled.
            var factory = (ISharepointContextFactory)actionContext.Request.GetDependencyScope().GetService(typeof(ISharepointContextFactory));
            // A missing factory counts as a failed validation. The || stops before ValidateToken
            // when the factory is null. Setting Response ends the request with a 401 before the
            // action runs.
            if ((factory == null || !factory.ValidateToken()) && !disabled)
            {
                actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.Unauthorized, "The token is missing or not valid");
            }
        }
    }
}
