/*
 * Holds a header name, a type label (default "string") and a required flag; it overrides no filter
 * method, so it only carries data.
 */
using System.Web.Http.Filters;

namespace Briretro.BLL.Attributes
{
  public class HeaderAttribute : ActionFilterAttribute
  {
    public string HeaderName { get; }
    public string HeaderType { get; }
    public bool Required { get; }

    public HeaderAttribute(string headerName, string type = "string", bool required = false)
    {
      HeaderName = headerName;
      HeaderType = type;
      Required = required;
    }
  }

}
