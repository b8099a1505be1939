/*
 * Declares an asynchronous operation taking site and role ids plus a
 * SiteRolesPrincipalsPost.Command.
 */
namespace BusinessApp.AppService.V2.Features.Sites
{
    using System.Threading.Tasks;

    public interface ISiteRolesPrincipalsPost
    {
        Task AddAsync(int siteId, int roleId, SiteRolesPrincipalsPost.Command command);
    }
}
