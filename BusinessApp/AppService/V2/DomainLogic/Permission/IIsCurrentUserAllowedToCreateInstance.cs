/*
 * Declares a synchronous check that takes no arguments and returns nothing.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserAllowedToCreateInstance
    {
        void Validate();
    }
}
