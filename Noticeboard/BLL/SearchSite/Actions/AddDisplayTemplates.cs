/*
 * Installs and removes the search result display templates on a search center site. Do reads each
 * listed HTML file from a local folder and uploads it to the root web's search display template
 * folder, overwriting any existing copy, then tries to publish it. Undo deletes the same files by
 * URL. Both methods fetch the root web's server-relative URL first because every destination path
 * is built from it.
 */
using Microsoft.SharePoint.Client;
using System.Collections.Generic;
using System.IO;
using Briretro.BLL.Factories;
using Briretro.BLL.Managers;

namespace Noticeboard.BLL.SearchSite.Actions
{
    public class AddDisplayTemplates : ISearchSiteInstallationAction
    {
        private readonly ISharepointContextFactory _contextFactory;
        private readonly ILogger _logger;
        private string _displayTemplatesLocation;
        /// <summary>
        /// The same list drives both upload and deletion, so a name added here is installed by Do
        /// and removed by Undo.
        /// </summary>
        private List<string> fileNames = new List<string> { "Item_NoticeboardAppModel.html", "Item_NoticeboardAppModel_HoverPanel.html" };
        private const string destinationFolder = "_catalogs/masterpage/Display Templates/Search";

        public AddDisplayTemplates(ILogger logger, ISharepointContextFactory contextFactory, string displayTemplatesLocation)
        {
            this._logger = logger;
            this._contextFactory = contextFactory;
            this._displayTemplatesLocation = displayTemplatesLocation;
        }

        public void Do(SearchSiteOptions options)
        {
            using (ClientContext context = _contextFactory.GetAppOnlyClientContext(options.searchCenterUrl))
            {
                // The URL must be loaded and fetched before it is read below, because reading a
                // client property that was not loaded throws.
                context.Load(context.Site.RootWeb, s => s.ServerRelativeUrl);
                context.ExecuteQueryRetry();

                foreach (string fileName in fileNames)
                {
                    byte[] displayTemplateHtmlContent;
                    // A missing file throws here and is not caught, so Do stops and the later
                    // files in the list are not uploaded.
                    displayTemplateHtmlContent = System.IO.File.ReadAllBytes(Path.Combine(this._displayTemplatesLocation, fileName));

                    // An empty file is skipped without an upload or a warning.
                    if (displayTemplateHtmlContent != null && displayTemplateHtmlContent.Length > 0)
                    {
                        // For a root web at /sites/search this gives
                        // /sites/search/_catalogs/masterpage/Display Templates/Search, and the
                        // first file lands at that path plus /Item_NoticeboardAppModel.html.
                        string destinationPath = context.Site.RootWeb.ServerRelativeUrl + "/" + destinationFolder;
                        string fileUrl = destinationPath + "/" + fileName;
                        var newFile = new FileCreationInformation() { Url = fileUrl, Overwrite = true, Content = displayTemplateHtmlContent };

                        Microsoft.SharePoint.Client.File file =
                            context.Site.RootWeb.GetFolderByServerRelativeUrl(destinationPath).Files.Add(newFile);

                        // The upload is executed on its own before publishing, so a failed publish
                        // below leaves the file uploaded and only logs a warning.
                        context.ExecuteQueryRetry();

                        try
                        {
                            file.Publish("By Meldevia Noticeboard configuration");
                            context.ExecuteQueryRetry();

                        }
                        catch (System.Exception ex)
                        {
                            _logger.Warn("SearchSite installation DisplayTemplate could not be published: " + fileName, ex);
                        }
                    }

                }
            }
        }

        public void Undo(SearchSiteOptions options)
        {
            using (ClientContext context = _contextFactory.GetAppOnlyClientContext(options.searchCenterUrl))
            {
                context.Load(context.Site.RootWeb, s => s.ServerRelativeUrl);
                context.ExecuteQueryRetry();

                var destinationPath = context.Site.RootWeb.ServerRelativeUrl + "/" + destinationFolder;

                foreach (string fileName in fileNames)
                {
                    // Each file has its own try block, so a missing first template still lets the
                    // second be deleted. The failure surfaces at ExecuteQueryRetry and is logged
                    // as a warning.
                    try
                    {
                        var fileUrl = destinationPath + "/" + fileName;
                        var file = context.Site.RootWeb.GetFileByServerRelativeUrl(fileUrl);
                        if (file != null)
                        {
                            file.DeleteObject();
                            context.ExecuteQueryRetry();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _logger.Warn("Cannot uninstall display template because it does not exists", ex);
                    }
                }
            }
        }
    }
}
