/*
 * Declares an asynchronous check on a site id that returns no value.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    using System.Threading.Tasks;

    public interface IIsCurrentUserAllowedToDeleteSite
    {
        Task ValidateAsync(int siteId);
    }
}
