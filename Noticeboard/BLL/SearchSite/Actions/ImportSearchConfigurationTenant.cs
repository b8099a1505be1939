/*
 * Imports the same kind of search configuration file as the web-level action, but at tenant scope
 * through an app-only admin context, and deletes it again on Undo. Because the owner is the site
 * subscription rather than a single web, the imported settings apply tenant-wide. Every failure,
 * from reading the file to executing the request, is caught and logged as a warning, so an install
 * or uninstall run continues past this step.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Administration;
using Microsoft.SharePoint.Client.Search.Portability;
using System;
using System.IO;
using Briretro.BLL.Factories;
using Briretro.BLL.Managers;

namespace Noticeboard.BLL.SearchSite.Actions
{
    public class ImportSearchConfigurationTenant : ISearchSiteInstallationAction
    {
        private readonly ISharepointContextFactory _contextFactory;
        private readonly ILogger _logger;
        private string _searchConfigurationPath;

        public ImportSearchConfigurationTenant(ISharepointContextFactory contextFactory, ILogger logger, string searchConfigurationPath)
        {
            _contextFactory = contextFactory;
            _logger = logger;
            _searchConfigurationPath = searchConfigurationPath;
        }

        public void Do(SearchSiteOptions options)
        {
            try
            {
                string searchConfigurationXml = System.IO.File.ReadAllText(_searchConfigurationPath);
                using (var context = _contextFactory.GetAppOnlyAdminClientContext())
                {
                    var portability = new SearchConfigurationPortability(context);
                    // The site subscription owner level is what separates this action from the
                    // web-level import, and it is paired with the admin context opened above.
                    var owner = new SearchObjectOwner(context, SearchObjectLevel.SPSiteSubscription);
                    portability.ImportSearchConfiguration(owner, searchConfigurationXml);
                    context.ExecuteQueryRetry();
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Import tenant search configuration faild", ex);
            }
        }

        public void Undo(SearchSiteOptions options)
        {
            try
            {
                var searchConfigurationXml = System.IO.File.ReadAllText(_searchConfigurationPath);
                using (var context = _contextFactory.GetAppOnlyAdminClientContext())
                {
                    var portability = new SearchConfigurationPortability(context);
                    var owner = new SearchObjectOwner(context, SearchObjectLevel.SPSiteSubscription);
                    // The delete removes the objects described by the XML, so it relies on the
                    // file still matching what was imported.
                    portability.DeleteSearchConfiguration(owner, searchConfigurationXml);
                    context.ExecuteQueryRetry();
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("Undo of import tenant search configuration faild", ex);
            }
        }
    }
}
