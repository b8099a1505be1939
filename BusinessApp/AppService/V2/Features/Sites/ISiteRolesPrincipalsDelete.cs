/*
 * Declares an asynchronous operation over site, role and principal ids, returning nothing.
 */
namespace BusinessApp.AppService.V2.Features.Sites
{
    using System.Threading.Tasks;

    public interface ISiteRolesPrincipalsDelete
    {
        Task DeleteAsync(int siteId, int roleId, int principalId);
    }
}
