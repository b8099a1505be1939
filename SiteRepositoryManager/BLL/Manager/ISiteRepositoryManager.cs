/*
 * Declares sharing settings, role definition sync and deletion for SharePoint site collections
 * behind site repositories.
 */
using Briretro.DAL.EF.DAL;

namespace SiteRepositoryManager.BLL.Manager
{
    public interface ISiteRepositoryManager
    {
        void SetExternalShareingOnSiteRepository(SiteRepository siteRepository);
        void SyncRoleDefinitionsFromRepositoryToSharePoint(int repositoryId);
        void DeleteWeb(string url);
    }
}
