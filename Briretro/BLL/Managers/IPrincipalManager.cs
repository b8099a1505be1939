/*
 * Gives the current principal, a default principal and ensures that a principal exists.
 */
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IPrincipalManager
    {
        int DefaultPrincipalId { get; }
        string DefaultPrincipalLoginName { get; }
        PrincipalDto GetCurrentPrincipal();
        PrincipalDto EnsurePrincipal(PrincipalDto principalDto);
    }
}
