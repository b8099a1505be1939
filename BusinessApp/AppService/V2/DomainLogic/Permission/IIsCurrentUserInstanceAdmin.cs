/*
 * Declares two asynchronous operations on an instance id: one returns nothing, the other a
 * boolean.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    using System.Threading.Tasks;

    public interface IIsCurrentUserInstanceAdmin
    {
        Task ValidateAsync(int instanceId);
        Task<bool> GetAsync(int instanceId);
    }
}
