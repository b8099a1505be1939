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
      if (actionExecutedContext.Response != null && actionExecutedContext.Response.IsSuccessStatusCode
        && !actionExecutedContext.Request.RequestUri.AbsoluteUri.Contains("noBrowserCache"))
      {
        if (AllowClientsToDecide)
        {
          var querystring = HttpUtility.ParseQueryString(actionExecutedContext.Request.RequestUri.Query);
          if (querystring.AllKeys.Contains("browserCacheDays"))
          {
            Days = int.Parse(querystring["browserCacheDays"]);
          }
          if (querystring.AllKeys.Contains("browserCacheHours"))
          {
            Hours = int.Parse(querystring["browserCacheHours"]);
          }
          if (querystring.AllKeys.Contains("browserCacheMinutes"))
          {
            Minutes = int.Parse(querystring["browserCacheMinutes"]);
          }
        }
        actionExecutedContext.Response.Headers.CacheControl =
          new System.Net.Http.Headers.CacheControlHeaderValue
          {
            Private = true,
            MaxAge = new TimeSpan(Days, Hours, Minutes, Seconds)
          };
      }

      base.OnActionExecuted(actionExecutedContext);
    }
  }
}
