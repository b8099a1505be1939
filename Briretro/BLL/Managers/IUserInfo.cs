/*
 * Gives the login name of a user.
 */
namespace Briretro.BLL.Managers
{
    public interface IUserInfo
    {
        string LoginName { get; }
    }
}
