/*
 * Handles an Omnia installation: the eligibility check, consent, starting the install in a hosting
 * region, following its progress and step, and the tenant info.
 */
using System.Threading.Tasks;
using Briretro.BLL.Objects.Omnia;

namespace Briretro.BLL.Managers
{
    public interface IOmniaInstallationManager
    {
        bool CheckEligible();
        InstallResponseDto Install(HostingRegions region);
        InstallProgressResponseDto GetInstallationProgress();
        OmniaSetupStep GetCurrentStep();
        string GetConsentLink();
        bool HasConsent();
        Task<SimpleOmniaTenantDto> GetOmniaTenantInfo();
    }
}
