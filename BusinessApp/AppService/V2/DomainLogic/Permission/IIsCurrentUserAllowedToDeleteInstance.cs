/*
 * Declares a synchronous, argument-free check that returns no value at all.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserAllowedToDeleteInstance
    {
        void Validate();
    }
}
