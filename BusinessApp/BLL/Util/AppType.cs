/*
 * Enum without members; a variable of this type can still hold 0 or any int cast to it.
 */
namespace BusinessApp.BLL.Util
{
    public enum AppType
    {
    }
}
