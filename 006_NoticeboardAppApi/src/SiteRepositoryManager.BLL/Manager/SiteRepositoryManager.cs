using Briretro.BLL.Factories;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;

namespace SiteRepositoryManager.BLL.Manager
{
    public class SiteRepositoryManager : ISiteRepositoryManager
    {
        private readonly IUnitOfWork _uow;
        private readonly ISharepointContextFactory _sharepointContextFactory;

        public SiteRepositoryManager(IUnitOfWork uow, ISharepointContextFactory sharepointContextFactory)
        {
            _uow = uow;
            _sharepointContextFactory = sharepointContextFactory;
        }

        /// <summary>
        /// Lets the site collection be shared with external users when its configuration allows it, else with nobody outside.
        /// </summary>
        public void SetExternalShareingOnSiteRepository(SiteRepository siteRepository)
        {
            using (var adminContext = _sharepointContextFactory.GetAppOnlyAdminClientContext())
            {
                var siteProperties = new Tenant(adminContext).GetSitePropertiesByUrl(siteRepository.Url, false);
                siteProperties.SharingCapability = siteRepository.RepositoryConfig.ExternalSharing == true ? SharingCapabilities.ExternalUserSharingOnly : SharingCapabilities.Disabled;
                siteProperties.Update();
                adminContext.ExecuteQueryRetry();
            }
        }

        public void SyncRoleDefinitionsFromRepositoryToSharePoint(int repositoryId)
        {
        }

        /// <summary>
        /// Deletes the site collection at the url.
        /// </summary>
        public void DeleteWeb(string url)
        {
            using (var adminContext = _sharepointContextFactory.GetAppOnlyAdminClientContext())
            {
                new Tenant(adminContext).RemoveSite(url);
                adminContext.ExecuteQueryRetry();
            }
        }
    }
}
