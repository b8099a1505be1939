/*
 * Action filter that, before the action runs, replaces one action argument with a trimmed string
 * array split from a comma-separated value read from route data or the query string.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace Briretro.BLL.Attributes
{
  public class RemoveQuerystringArraysFromSwaggerSchemaAttribute : ActionFilterAttribute
  {
    private readonly string _parameterName;
    private readonly string _querystringName;

    /// <summary>
    /// When querystringName is null, the parameter name also serves as the query key.
    /// </summary>
    public RemoveQuerystringArraysFromSwaggerSchemaAttribute(string parameterName, string querystringName = null)
    {
      _parameterName = parameterName;
      _querystringName = querystringName;
    }

    public override void OnActionExecuting(HttpActionContext actionContext)
    {
      if (actionContext.ActionArguments.ContainsKey(_parameterName))
      {
        var querystringValue = string.Empty;
        // Route data holding the parameter name wins over the query string.
        if (actionContext.ControllerContext.RouteData.Values.ContainsKey(_parameterName))
        {
          querystringValue = (string) actionContext.ControllerContext.RouteData.Values[_parameterName];
        }
        else if (actionContext.ControllerContext.Request.RequestUri.ParseQueryString()[_querystringName ?? _parameterName] != null)
        {
          querystringValue = actionContext.ControllerContext.Request.RequestUri
            .ParseQueryString()[_querystringName ?? _parameterName];
        }

        // Empty or whitespace values keep the model-bound argument; e.g. tags=a, b ,c becomes
        // ["a","b","c"], and a,,b keeps an empty middle entry.
        if (!string.IsNullOrWhiteSpace(querystringValue))
        {
          actionContext.ActionArguments[_parameterName] =
            querystringValue.Split(',').Select(x => x.Trim()).ToArray();
        }
      }
    }
  }
}
