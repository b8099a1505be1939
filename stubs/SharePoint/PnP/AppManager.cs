// Stand-in for PnP.Framework's application lifecycle management, kept in memory: packages (*.sppkg) in the "Apps for
// SharePoint" library (AppCatalog, made when missing) of the tenant app catalog, with the ProductID, Title and Version
// of their AppManifest.xml, deployed or not; an app's Id is its catalog item's UniqueId. Each call is a request of its
// own, by an app or a tenant admin.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Stubs.SharePoint;

namespace PnP.Framework.ALM
{
    public enum AppCatalogScope
    {
        Tenant = 0,
        Site = 1
    }

    public class AppMetadata
    {
        public Guid Id { get; set; }
        public Guid ProductId { get; set; }
        public string Title { get; set; }
        public Version AppCatalogVersion { get; set; }
        public bool Deployed { get; set; }
        public bool IsClientSideSolution { get; set; }
    }

    public class AppManager
    {
        private readonly ClientContext _context;

        public AppManager(ClientContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Here scope and timeoutSeconds are ignored, and the package always goes to the tenant app
        /// catalog; PnP.Framework uses the site collection app catalog when scope is Site.
        /// </summary>
        public AppMetadata Add(byte[] file, string fileName, bool overwrite = false, AppCatalogScope scope = AppCatalogScope.Tenant, int timeoutSeconds = 200)
        {
            XElement manifest;
            using (var zip = new ZipArchive(new MemoryStream(file)))
            using (var stream = zip.GetEntry("AppManifest.xml").Open())
            {
                manifest = XDocument.Load(stream).Root;
            }
            var productId = Guid.Parse((string)manifest.Attribute("ProductID"));
            return Catalog((state, web, list) =>
            {
                var item = list.Items.FirstOrDefault(i => string.Equals(i.Name, fileName, StringComparison.OrdinalIgnoreCase) || ProductId(i) == productId);
                if (item != null && !overwrite)
                {
                    throw new ServerException("A file with the name " + fileName + " already exists.", "Microsoft.SharePoint.SPFileAlreadyExistsException");
                }
                if (item == null)
                {
                    item = state.AddItem(web, list, "", fileName, FileSystemObjectType.File, null);
                    item.Values["UniqueId"] = Guid.NewGuid().ToString();
                }
                item.Name = fileName;
                item.File = new FileData { Content = file, TimeCreated = DateTime.UtcNow, TimeLastModified = DateTime.UtcNow };
                item.Values["Title"] = manifest.Elements().Where(e => e.Name.LocalName == "Properties").Elements().FirstOrDefault(e => e.Name.LocalName == "Title")?.Value;
                item.Values["AppProductID"] = productId.ToString();
                item.Values["AppVersion"] = (string)manifest.Attribute("Version");
                item.Values["IsClientSideSolution"] = (bool?)manifest.Attribute("IsClientSideSolution") == true;
                item.Values["IsAppPackageEnabled"] = false;
                state.Changed = true;
                return Metadata(item);
            });
        }

        /// <summary>
        /// Here skipFeatureDeployment and scope are ignored, and deploying only sets the item's
        /// IsAppPackageEnabled; PnP.Framework passes skipFeatureDeployment on to the deployment,
        /// where true makes the app available to all sites at once.
        /// </summary>
        public bool Deploy(Guid appId, bool skipFeatureDeployment = true, AppCatalogScope scope = AppCatalogScope.Tenant)
        {
            return Catalog((state, web, list) =>
            {
                var item = list.Items.FirstOrDefault(i => AppId(i) == appId);
                if (item != null)
                {
                    item.Values["IsAppPackageEnabled"] = true;
                    state.Changed = true;
                }
                return item != null;
            });
        }

        /// <summary>
        /// Here scope is ignored too, and the package's item is simply dropped from the tenant
        /// library.
        /// </summary>
        public bool Remove(Guid appId, AppCatalogScope scope = AppCatalogScope.Tenant)
        {
            return Catalog((state, web, list) =>
            {
                var removed = list.Items.RemoveAll(i => AppId(i) == appId) > 0;
                state.Changed |= removed;
                return removed;
            });
        }

        public List<AppMetadata> GetAvailable(AppCatalogScope scope = AppCatalogScope.Tenant)
        {
            return Catalog((state, web, list) => list.Items.Where(i => i.File != null).Select(Metadata).ToList());
        }

        /// <summary>Works on the tenant app catalog's library, as an app or a tenant admin.</summary>
        private T Catalog<T>(Func<SharePointState, WebData, ListData, T> work)
        {
            return _context.Run(state =>
            {
                var caller = _context.Caller;
                if (caller == null || (!caller.IsApp && state.FindUser(caller.LoginName)?.IsTenantAdmin != true))
                {
                    throw new ServerUnauthorizedAccessException();
                }
                var web = TenantSettings.AppCatalog(state)?.RootWeb;
                if (web == null)
                {
                    throw new ServerException("The tenant has no app catalog.", "System.IO.FileNotFoundException");
                }
                var list = web.Lists.FirstOrDefault(l => l.TemplateType == 330);
                if (list == null)
                {
                    list = new ListData { Id = Guid.NewGuid(), Title = "Apps for SharePoint", Url = "AppCatalog", TemplateType = 330 };
                    web.Lists.Add(list);
                    state.Changed = true;
                }
                return work(state, web, list);
            });
        }

        private static Guid ProductId(ListItemData item)
        {
            return GuidValue(item, "AppProductID");
        }

        private static Guid AppId(ListItemData item)
        {
            return GuidValue(item, "UniqueId");
        }

        private static Guid GuidValue(ListItemData item, string field)
        {
            JToken value;
            Guid id;
            return item.Values.TryGetValue(field, out value) && Guid.TryParse((string)value, out id) ? id : Guid.Empty;
        }

        private static AppMetadata Metadata(ListItemData item)
        {
            return new AppMetadata
            {
                Id = AppId(item),
                ProductId = ProductId(item),
                Title = (string)item.Values["Title"],
                AppCatalogVersion = Version.Parse((string)item.Values["AppVersion"]),
                Deployed = (bool)item.Values["IsAppPackageEnabled"],
                IsClientSideSolution = (bool)item.Values["IsClientSideSolution"]
            };
        }
    }
}
