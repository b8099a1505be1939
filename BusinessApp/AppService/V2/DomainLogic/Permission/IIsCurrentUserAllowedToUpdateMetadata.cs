/*
 * Declares an asynchronous check on a site id with no returned value.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    using System.Threading.Tasks;

    public interface IIsCurrentUserAllowedToUpdateMetadata
    {
        Task ValidateAsync(int siteId);
    }
}
