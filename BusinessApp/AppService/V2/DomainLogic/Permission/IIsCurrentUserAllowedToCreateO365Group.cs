/*
 * Declares an asynchronous check on instance and site ids, without a result.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    using System.Threading.Tasks;

    public interface IIsCurrentUserAllowedToCreateO365Group
    {
        Task ValidateAsync(int instanceId, int siteId);
    }
}
