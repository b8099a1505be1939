/*
 * Declares an asynchronous check taking instance and site ids, returning no value.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    using System.Threading.Tasks;

    public interface IIsCurrentUserAllowedToCreateNoticeboardChannel
    {
        Task ValidateAsync(int instanceId, int siteId);
    }
}
