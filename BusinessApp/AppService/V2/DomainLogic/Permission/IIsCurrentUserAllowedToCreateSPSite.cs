/*
 * Declares an asynchronous check over instance and site ids, returning nothing.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    using System.Threading.Tasks;

    public interface IIsCurrentUserAllowedToCreateSPSite
    {
        Task ValidateAsync(int instanceId, int siteId);
    }
}
