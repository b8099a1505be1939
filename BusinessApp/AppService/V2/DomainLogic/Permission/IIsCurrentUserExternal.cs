/*
 * Declares a synchronous query that returns a boolean without taking arguments.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserExternal
    {
        bool Get();
    }
}
