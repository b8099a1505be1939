/*
 * Imports a search configuration into the search center web and removes it again. Both methods
 * read the XML file at the configured path before connecting, pass it to the search portability
 * API with the web as owner, and execute the request. Undo deletes the settings that the same XML
 * describes, so it needs the file that Do imported.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Administration;
using Microsoft.SharePoint.Client.Search.Portability;
using System.IO;
using Briretro.BLL.Factories;
using Briretro.BLL.Managers;

namespace Noticeboard.BLL.SearchSite.Actions
{
    public class ImportSearchConfiguration : ISearchSiteInstallationAction
    {
        private readonly ISharepointContextFactory _contextFactory;
        private string _searchConfigurationPath;

        public ImportSearchConfiguration(ISharepointContextFactory contextFactory, string searchConfigurationPath)
        {
            _contextFactory = contextFactory;
            _searchConfigurationPath = searchConfigurationPath;
        }

        public void Do(SearchSiteOptions options)
        {
            string searchConfigurationXml = System.IO.File.ReadAllText(_searchConfigurationPath);
            // This action uses the regular client context rather than an app-only one. Any
            // failure, including a missing file, propagates to the caller.
            using (var context = _contextFactory.GetClientContext(options.searchCenterUrl))
            {
                var portability = new SearchConfigurationPortability(context);
                var owner = new SearchObjectOwner(context, SearchObjectLevel.SPWeb);
                portability.ImportSearchConfiguration(owner, searchConfigurationXml);
                context.ExecuteQueryRetry();
            }
        }

        public void Undo(SearchSiteOptions options)
        {
            var searchConfigurationXml = System.IO.File.ReadAllText(_searchConfigurationPath);
            using (var context = _contextFactory.GetClientContext(options.searchCenterUrl))
            {
                var portability = new SearchConfigurationPortability(context);
                var owner = new SearchObjectOwner(context, SearchObjectLevel.SPWeb);
                portability.DeleteSearchConfiguration(owner, searchConfigurationXml);
                context.ExecuteQueryRetry();
            }
        }
    }
}
