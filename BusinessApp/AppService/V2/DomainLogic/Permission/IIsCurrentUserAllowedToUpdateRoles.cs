/*
 * Declares an asynchronous check keyed by a site id, returning no value.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    using System.Threading.Tasks;

    public interface IIsCurrentUserAllowedToUpdateRoles
    {
        Task ValidateAsync(int siteId);
    }
}
