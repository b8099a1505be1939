/*
 * Plain pair relating an action parameter name to a query string name.
 */
namespace Briretro.BLL.Attributes
{
  public class Mapping
  {
    public string ParameterName { get; set; }
    public string QuerystringName { get; set; }
  }
}
