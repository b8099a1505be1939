/*
 * Marks an action or controller so that Web API's override mechanism skips an
 * EnsurePrincipalGroupsFilter registered at a wider scope.
 */
using System;
using System.Web.Http.Filters;
using Briretro.BLL.WebApiFilters;

namespace Briretro.BLL.Attributes
{
    public class DisablePrincipalGroupsFilterAttribute : ActionFilterAttribute, IOverrideFilter
    {
        public Type FiltersToOverride
        {
            get { return typeof(EnsurePrincipalGroupsFilter); }
        }
    }
}
