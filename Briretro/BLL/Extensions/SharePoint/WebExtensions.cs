using Briretro.BLL.Objects;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Extensions.SharePoint
{
    public static class WebExtensions
    {
        /// <summary>
        /// The SharePoint principal of a Meldevia principal: a user or a security group, by its login name, added to the site's users when missing.
        /// </summary>
        public static Principal EnsurePrincipal(this Web web, PrincipalDto principal)
        {
            // Only LoginName is used. The returned principal's properties stay unloaded until the
            // caller executes the query.
            return web.EnsureUser(principal.LoginName);
        }
    }
}
