/*
 * Declares an asynchronous check on an instance id that returns nothing.
 */
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserAllowedToCreateSite
    {
        Task ValidateAsync(int instanceId);
    }
}
