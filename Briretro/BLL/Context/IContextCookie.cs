/*
 * Read-only view of a cookie: its name and its value.
 */
namespace Briretro.BLL.Context
{
    public interface IContextCookie
    {
        string Name { get; }
        string Value { get; }
    }
}
