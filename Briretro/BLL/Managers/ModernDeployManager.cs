/*
 * Finds the *.sppkg packages under two site folders and adds each one to the tenant app catalog,
 * then deploys it there. Optionally it first removes catalog apps that have the same ProductID. It
 * also writes three storage entities on the app catalog site so that modern packages can find this
 * application's URL, client id and blob storage. Both operations use app-only client contexts from
 * the factory. The catalog site's own context can only be opened after the tenant settings have
 * given its URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Hosting;
using System.Xml.Linq;
using Briretro.BLL.Factories;
using Microsoft.SharePoint.Client;
using PnP.Framework.ALM;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Modern (SharePoint Framework) sites: the packages (*.sppkg) of ~/Modules and ~/PartnerModules go to the tenant app
    /// catalog and are deployed there; the tenant properties (storage entities of the app catalog) tell the modern
    /// packages where this application is.
    /// </summary>
    public class ModernDeployManager : IModernDeployManager
    {
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly IAppSettingsManager _appSettingsManager;

        public ModernDeployManager(ISharepointContextFactory sharepointContextFactory, IAppSettingsManager appSettingsManager)
        {
            _sharepointContextFactory = sharepointContextFactory;
            _appSettingsManager = appSettingsManager;
        }

        public List<AppMetadata> DeployModernPackages(bool overwrite, bool deleteFirst)
        {
            // A folder that does not exist is skipped. Files are found recursively, and ~/Modules
            // comes before ~/PartnerModules.
            var packages = new[] { "~/Modules", "~/PartnerModules" }.Select(HostingEnvironment.MapPath).Where(Directory.Exists)
                .SelectMany(folder => Directory.GetFiles(folder, "*.sppkg", SearchOption.AllDirectories));
            var deployed = new List<AppMetadata>();
            using (var context = _sharepointContextFactory.GetAppOnlyClientContext())
            {
                var appManager = new AppManager(context);
                foreach (var package in packages)
                {
                    var content = System.IO.File.ReadAllBytes(package);
                    if (deleteFirst)
                    {
                        // the app of the same ProductID, by its catalog id, when the catalog has it
                        appManager.GetAvailable().Where(x => x.ProductId == ProductId(content)).ToList().ForEach(x => appManager.Remove(x.Id));
                    }
                    // The overwrite flag is passed straight to the catalog, so it decides whether
                    // a package file of the same name is replaced.
                    var app = appManager.Add(content, Path.GetFileName(package), overwrite);
                    appManager.Deploy(app.Id);
                    // The app is read back after Deploy so that the returned metadata shows its
                    // deployed state. Single throws unless the catalog lists exactly one app with
                    // that id.
                    deployed.Add(appManager.GetAvailable().Single(x => x.Id == app.Id));
                }
            }
            return deployed;
        }

        public bool SaveTenantProperties()
        {
            using (var context = _sharepointContextFactory.GetAppOnlyClientContext())
            {
                var settings = TenantSettings.GetCurrent(context);
                // CorporateCatalogUrl has to be loaded and the query executed before its value can
                // be used to open the catalog's own context.
                context.Load(settings, x => x.CorporateCatalogUrl);
                context.ExecuteQueryRetry();
                using (var catalog = _sharepointContextFactory.GetAppOnlyClientContext(settings.CorporateCatalogUrl))
                {
                    // The three SetStorageEntity calls are only queued. The ExecuteQueryRetry
                    // below sends them together.
                    catalog.Web.SetStorageEntity("MeldeviaAppUrl", _appSettingsManager.AppUrl, "The address of the Meldevia back end", "");
                    catalog.Web.SetStorageEntity("MeldeviaClientId", _appSettingsManager.ClientId, "The client id of the Meldevia add-in", "");
                    catalog.Web.SetStorageEntity("MeldeviaBlobUrl", _appSettingsManager.BlobUrl, "The address of the Meldevia file storage", "");
                    catalog.ExecuteQueryRetry();
                }
            }
            // Failures surface as exceptions from the context calls, so this result is true
            // whenever the method returns.
            return true;
        }

        /// <summary>The ProductID of a package's AppManifest.xml.</summary>
        private static Guid ProductId(byte[] package)
        {
            // The package is opened as a zip in memory. A package with no AppManifest.xml, or with
            // no ProductID on its root, throws here.
            using (var zip = new ZipArchive(new MemoryStream(package)))
            using (var manifest = zip.GetEntry("AppManifest.xml").Open())
            {
                return Guid.Parse((string)XDocument.Load(manifest).Root.Attribute("ProductID"));
            }
        }
    }
}
