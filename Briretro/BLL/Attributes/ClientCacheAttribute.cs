/*
 * Web API action filter that gives successful responses a private Cache-Control max-age built from
 * Days, Hours, Minutes and Seconds, optionally overridden per request from the query string.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http.Filters;


namespace Briretro.BLL.Attributes
{
  public class ClientCacheAttribute : ActionFilterAttribute
  {
    public bool AllowClientsToDecide = false;

    public int Days { get; set; }

    public int Hours { get; set; }

    public int Minutes { get; set; }

    public int Seconds { get; set; }

    public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
    {
      // Null or non-success responses, and any URI containing noBrowserCache anywhere in its path
      // or query, leave the response headers untouched.
      if (actionExecutedContext.Response != null && actionExecutedContext.Response.IsSuccessStatusCode
        && !actionExecutedContext.Request.RequestUri.AbsoluteUri.Contains("noBrowserCache"))
      {
        // The attribute is shared by all requests: a request's own durations are kept in locals
        int days = Days, hours = Hours, minutes = Minutes, value;
        if (AllowClientsToDecide)
        {
          // Only browserCacheDays, browserCacheHours and browserCacheMinutes are read, unparsable
          // values are ignored, and Seconds always comes from the attribute; e.g. Days=1 with
          // ?browserCacheHours=2 yields a max-age of one day and two hours.
          var querystring = HttpUtility.ParseQueryString(actionExecutedContext.Request.RequestUri.Query);
          if (int.TryParse(querystring["browserCacheDays"], out value))
          {
            days = value;
          }
          if (int.TryParse(querystring["browserCacheHours"], out value))
          {
            hours = value;
          }
          if (int.TryParse(querystring["browserCacheMinutes"], out value))
          {
            minutes = value;
          }
        }
        actionExecutedContext.Response.Headers.CacheControl =
          new System.Net.Http.Headers.CacheControlHeaderValue
          {
            Private = true,
            MaxAge = new TimeSpan(days, hours, minutes, Seconds)
          };
      }

      base.OnActionExecuted(actionExecutedContext);
    }
  }
}
