/*
 * Data passed during an Omnia install: the request with region, client id and site name, the
 * response carrying the new tenant id, progress reports, and the tenant's home, admin and setup
 * wizard URLs.
 */
namespace Briretro.BLL.Objects.Omnia
{
    public enum HostingRegions
    {
        WestEurope,
        EastUS,
        AustraliaEast
    }

    /// <summary>
    /// Setup steps in declared order, from NotStarted through Consent and Install to Completed.
    /// </summary>
    public enum OmniaSetupStep
    {
        NotStarted,
        Consent,
        Install,
        Completed
    }

    public class InstallRequestDto
    {
        public HostingRegions Region { get; set; }
        public string ClientId { get; set; }
        public string SiteName { get; set; }
    }

    public class InstallResponseDto
    {
        public string OmniaTenantId { get; set; }
    }

    public class InstallProgressResponseDto
    {
        public int Progress { get; set; }
        public string Status { get; set; }
    }

    public class SimpleOmniaTenantDto
    {
        public string HomePageUrl { get; set; }
        public string AdminUrl { get; set; }
        public string SetupWizardUrl { get; set; }
    }
}
