using System.Security.Claims;
using Briretro.BLL.Managers;

namespace Briretro.BLL.Users.Manager
{
    /// <summary>
    /// The signed-in user of the current request or thread.
    /// </summary>
    public class UserInfo : IUserInfo
    {
        /// <summary>
        /// Null when no principal or identity is attached to the thread.
        /// </summary>
        public string LoginName => ClaimsPrincipal.Current?.Identity?.Name;
    }
}
