/*
 * Declares ways to obtain BA_Principal values: the current one, both asynchronously and
 * synchronously, a default one, and one by integer id. It also declares two operations yielding
 * PrincipalDto, one of which takes a PrincipalDto.
 */
using Briretro.BLL.Objects;
using BusinessApp.Model;
using System.Threading.Tasks;


namespace BusinessApp.AppService.V2.DomainLogic.Principal
{
    public interface IBusinessAppPrincipalManager
    {
        Task<BA_Principal> GetCurrentBusinessAppPrincipalAsync();
        BA_Principal GetCurrentBusinessAppPrincipal();
        BA_Principal GetDefaultPrincipal();

        BA_Principal GetBusinessAppPrincipal(int principalId);

        PrincipalDto GetCurrentMeldeviaPrincipal();

        PrincipalDto EnsurePrincipal(PrincipalDto principalDto);
    }
}
