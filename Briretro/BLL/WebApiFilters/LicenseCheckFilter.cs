/*
 * Runs at authorization for each Web API request, before the action runs. Setting Response to a
 * 403 ends the request when the licence status is outside the accepted set.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Briretro.BLL.Attributes;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.WebApiFilters
{
    /// <summary>
    /// Refuses every route without [DisableLicenseCheck] unless the licence portal reports a valid licence.
    /// </summary>
    public class LicenseCheckFilter : AuthorizationFilterAttribute
    {
        public override void OnAuthorization(HttpActionContext actionContext)
        {
            // The attribute on either the action or its controller skips the check.
            if (actionContext.ActionDescriptor.GetCustomAttributes<DisableLicenseCheckAttribute>().Any()
                || actionContext.ControllerContext.ControllerDescriptor.GetCustomAttributes<DisableLicenseCheckAttribute>().Any())
            {
                return;
            }
            var licenseManager = (MeldeviaLicenseManager)actionContext.Request.GetDependencyScope().GetService(typeof(MeldeviaLicenseManager));
            var license = licenseManager.GetMeldeviaLicenseInformation();
            // Stale and ThirtyDaysToExpire still pass. Of the enum's values, only Invalid and
            // Expired are refused, and the status name goes into the error message.
            if (license.LicenseStatus != LicenseStatus.Valid && license.LicenseStatus != LicenseStatus.Stale && license.LicenseStatus != LicenseStatus.ThirtyDaysToExpire)
            {
                actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.Forbidden, $"The Meldevia licence is not valid: {license.LicenseStatus}");
            }
        }
    }
}
