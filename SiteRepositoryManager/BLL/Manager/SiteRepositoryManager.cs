/*
 * Carries settings of a site repository over to its SharePoint site collection and deletes site
 * collections. Tenant-level work (sharing, deletion) goes through an app-only admin context; role
 * definitions go through an app-only context on the site's own url. Each method queues its
 * requests and sends them with ExecuteQueryRetry, which in this namespace resolves to the wrapper
 * in SiteRepositoryManager.BLL. Each context is disposed when its method ends.
 */
using System;
using System.Linq;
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
                // Nothing is fetched yet; the property read, the change and the update go to the
                // server together at ExecuteQueryRetry.
                var siteProperties = new Tenant(adminContext).GetSitePropertiesByUrl(siteRepository.Url, false);
                // ExternalSharing is compared with true, so both false and null give Disabled.
                siteProperties.SharingCapability = siteRepository.RepositoryConfig.ExternalSharing == true ? SharingCapabilities.ExternalUserSharingOnly : SharingCapabilities.Disabled;
                siteProperties.Update();
                adminContext.ExecuteQueryRetry();
            }
        }

        /// <summary>
        /// Creates on the site collection the role definitions of the repository's configuration that it does not have yet.
        /// </summary>
        public void SyncRoleDefinitionsFromRepositoryToSharePoint(int repositoryId)
        {
            // Loads the repository with its configuration's role definitions; First throws when no
            // repository has the id.
            var siteRepository = _uow.GetRepository<SiteRepository>().Query(x => x.RepositoryConfig.RoleDefinitions).First(x => x.Id == repositoryId);
            using (var clientContext = _sharepointContextFactory.GetAppOnlyClientContext(siteRepository.Url))
            {
                foreach (var definition in siteRepository.RepositoryConfig.RoleDefinitions)
                {
                    try
                    {
                        // Loading a definition by a name the site lacks fails with ServerException
                        // when the query runs, which is how absence is found; any ServerException
                        // here leads to the create path.
                        clientContext.Load(clientContext.Web.RoleDefinitions.GetByName(definition.Name));
                        clientContext.ExecuteQueryRetry();
                    }
                    catch (ServerException)
                    {
                        var permissions = new BasePermissions();
                        // BasePermissions holds comma-separated PermissionKind names, e.g.
                        // "ViewListItems, OpenItems" sets both; null or empty creates the
                        // definition with no permissions.
                        foreach (var permission in (definition.BasePermissions ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Enum.Parse is case-sensitive here and throws for an unknown name,
                            // which is not caught and ends the sync.
                            permissions.Set((PermissionKind)Enum.Parse(typeof(PermissionKind), permission.Trim()));
                        }
                        clientContext.Web.RoleDefinitions.Add(new RoleDefinitionCreationInformation { Name = definition.Name, Description = definition.Description, BasePermissions = permissions });
                        clientContext.ExecuteQueryRetry();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the site collection at the url.
        /// </summary>
        public void DeleteWeb(string url)
        {
            using (var adminContext = _sharepointContextFactory.GetAppOnlyAdminClientContext())
            {
                // The removal is only queued; ExecuteQueryRetry sends it.
                new Tenant(adminContext).RemoveSite(url);
                adminContext.ExecuteQueryRetry();
            }
        }
    }
}
