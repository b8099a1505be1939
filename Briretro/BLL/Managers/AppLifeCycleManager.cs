/*
 * Installs, re-enables and disables the app on a SharePoint site collection, and records the
 * outcome in the database. Installation runs in a fixed order: a database ownership check, the
 * scriptloader custom action, templates and web parts, then StoreSiteCollectionUrl. A task tracker
 * receives progress percentages between these steps. The scriptloader is a JavaScript block built
 * from app settings, module lists and client-side feature toggles, and stored as a site-level user
 * custom action under one fixed name, which disabling deletes. Web parts are read from JSON files,
 * rendered to .webpart XML with translated text and uploaded to the web part gallery, while the
 * second part of the class decides which hosting site owns the shared database and deletes site
 * registrations.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Search.Portability;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Briretro.BLL.Common;
using Briretro.BLL.Common.Extensions;
using Briretro.BLL.Events;
using Briretro.BLL.Exceptions;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers.Contracts;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;

namespace Briretro.BLL.Managers
{
    public partial class AppLifeCycleManager : IAppLifeCycleManager
    {
        /// <summary>
        /// Name of the site-level user custom action that carries the scriptloader; SetScriptloader
        /// writes under it and DisableApp looks it up by it, so both must use the same value.
        /// </summary>
        private const string ACTIONNAME = "Briretro";
        #region Members
        /// <summary>
        /// Resolved from the container only when Value is first read, which happens at the first
        /// progress update of an installation.
        /// </summary>
        private readonly Lazy<ISitecollectionTaskManager> _sitecollectionTaskManager = Ioc.ResolveLazy<ISitecollectionTaskManager>();
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ICacheManager _cacheManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly ILogger _logger;
        private readonly Factories.ISharepointContextFactory _sharepointContextFactory;
        private readonly ITemplateRepositoryManager _templateRepositoryManager;
        private readonly ITranslationManager _translationManager;
        private readonly IWebResourceManager _webResourceManager;
        private readonly ILanguageManager _languageManager;
        private readonly IModulesManager _modulesManager;
        private readonly IUnitOfWork _unitOfWork;
        private readonly IWebHooksInvoker _webHooksInvoker;
        private readonly IFeatureToggleManager _featureToggleManager;
        /// <summary>
        /// Global JavaScript variable that receives the serialized scriptloader variables at the
        /// top of the generated script.
        /// </summary>
        private const string JavascriptVariableName = "MeldeviaScriptLoaderVars";
        /// <summary>
        /// SetScriptloader removes any custom action with this name each time it writes its own
        /// action.
        /// </summary>
        private const string CustomActionName = "Meldevia.ScriptLoaderVariables";


        #endregion
        #region Constructors
        /// <summary>
        /// All collaborators are injected here; only the site collection task manager comes from
        /// the container, and lazily.
        /// </summary>
        public AppLifeCycleManager(ILogger logger,
            IAppSettingsManager appSettingsManager,
            ICacheManager cacheManager,
            IConfigurationManager configurationManager,
            Factories.ISharepointContextFactory sharepointContextFactory,
            ITemplateRepositoryManager templateRepositoryManager,
            ITranslationManager translationManager,
            IWebResourceManager webResourceManager,
            ILanguageManager languageManager,
            IModulesManager modulesManager,
            IUnitOfWork unitOfWork,
            IWebHooksInvoker webHooksInvoker,
            IFeatureToggleManager featureToggleManager)
        {
            _logger = logger;
            _appSettingsManager = appSettingsManager;
            _cacheManager = cacheManager;
            _configurationManager = configurationManager;
            _sharepointContextFactory = sharepointContextFactory;
            _templateRepositoryManager = templateRepositoryManager;
            _translationManager = translationManager;
            _webResourceManager = webResourceManager;
            _languageManager = languageManager;
            _modulesManager = modulesManager;
            _unitOfWork = unitOfWork;
            _webHooksInvoker = webHooksInvoker;
            _featureToggleManager = featureToggleManager;
        }

        #endregion
        #region Methods
        /// <summary>
        /// The version reported by the configuration manager is passed on to the scriptloader,
        /// StoreSiteCollectionUrl and the installed event.
        /// </summary>
        public void InstallApp(string url, Dictionary<string, object> scriptloaderVariables, int taskID)
        {
            var currentMeldeviaConfigurationVersion = _configurationManager.GetCurrentMeldeviaConfigurationVersion();
            InstallApp(url, scriptloaderVariables, currentMeldeviaConfigurationVersion, taskID);
        }

        public void InstallApp(string url, Dictionary<string, object> scriptloaderVariables, Version meldeviaVersion, int taskID)
        {
            // A null or empty url falls back to the factory's parameterless app-only context; the
            // context is disposed when installation ends, whether or not it throws.
            using (var clientContext = !string.IsNullOrEmpty(url) ? _sharepointContextFactory.GetAppOnlyClientContext(url) : _sharepointContextFactory.GetAppOnlyClientContext())
            {
                InstallApp(clientContext, scriptloaderVariables, meldeviaVersion, taskID);
            }
        }

        /// <summary>
        /// Progress goes 1, 10, 85 and 100 percent, with -1 and the exception message on failure.
        /// The site's database row gets status "new" or "error" before any rethrow, so the stored
        /// status exists even when installation fails. The webhook fires only after success.
        /// </summary>
        public void InstallApp(ClientContext clientContext, Dictionary<string, object> scriptloaderVariables, Version meldeviaVersion, int taskID)
        {
            // When another hosting site owns the database, nothing is installed and the task is
            // marked -1 without throwing.
            if (DatabaseBelongsToCurrentMeldeviaApplication())
            {
                // Stays "new" on success and becomes "error" when any step throws; the message is
                // empty on success.
                string status = "new";
                string message = "";
                Exception exception = null;
                //Progress: 1%
                try
                {
                    UpdateCacheWithInstallationStatus(taskID, 1, "Setting custom actions...");
                    #region Scriptloader
                    SetScriptloader(clientContext, scriptloaderVariables, meldeviaVersion);
                    #endregion

                    #region Meldevia base
                    UpdateCacheWithInstallationStatus(taskID, 10, "Applying meldevia template actions...");
                    SetMeldeviaBase(clientContext);
                    #endregion

                    #region Finishing
                    UpdateCacheWithInstallationStatus(taskID, 85, "Final touches...");
                    StoreSiteCollectionUrl(clientContext, meldeviaVersion);
                    #endregion
                }
                catch (Exception ex)
                {
                    _logger.Error("Meldevia installation error", ex);
                    exception = ex;
                    status = "error";
                    message = ex.Message;
                    UpdateCacheWithInstallationStatus(taskID, -1, exception.Message);
                }

                //Update install status in Version_Sitecollections
                using (var dal = new MeldeviaContainer())
                {
                    // Matches the exact context URL; when no registration row exists, no status is
                    // stored and no error is raised.
                    var sitecollection = dal.Version_Sitecollections.FirstOrDefault(s => s.Url == clientContext.Url);
                    if (sitecollection != null)
                    {
                        sitecollection.Status = status;
                        sitecollection.Message = message;
                        dal.SaveChanges();
                    }
                }

                if (exception != null)
                {
                    // Rethrown only after the status row is saved, so callers still see the
                    // failure.
                    throw exception;
                }

                //100%
                UpdateCacheWithInstallationStatus(taskID, 100, "Done!");
                // Raised only after a successful installation, with the site URL and the version
                // that was used.
                _webHooksInvoker.InvokeAsync(new MeldeviaInstalledEvent(clientContext.Url, meldeviaVersion));
            }
            else
            {
                UpdateCacheWithInstallationStatus(taskID, -1, "The database doesnot belong to the current meldevia application");
            }
        }

        /// <summary>
        /// The total is always 100, so percentDone is reported as it stands, and -1 marks failure.
        /// Each update is also written to the info log.
        /// </summary>
        private void UpdateCacheWithInstallationStatus(int taskID, int percentDone, string message)
        {
            _sitecollectionTaskManager.Value.SetSitecollectionTaskProgress(taskID, progress: percentDone, total: 100, message: message);
            _logger.Info($"Installation status: {percentDone}% done. Message: {message}");
        }

        /// <summary>
        /// Returns false when the context cannot be created or disabling throws. The database row
        /// is then still disabled, or removed, with a note that the scriptloader could not be
        /// removed, and any failure of that fallback is ignored.
        /// </summary>
        public bool DisableApp(string url, bool removeSitecollectionRegistration = false)
        {
            try
            {
                using (var clientContext = _sharepointContextFactory.GetAppOnlyClientContext(url))
                {
                    return DisableApp(clientContext, removeSitecollectionRegistration);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error disabling app on: {url}", ex);
                try
                {
                    DisableAppInDatabase(url, removeSitecollectionRegistration, ", but failed to remove scriptloader, due to site missing");
                }
                catch (Exception)
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes the custom action named ACTIONNAME if present, then updates the database. If the
        /// delete query fails, it returns false and leaves the database untouched; a site without
        /// the action still gets its row disabled and returns true.
        /// </summary>
        public bool DisableApp(ClientContext clientContext, bool removeSitecollectionRegistration = false)
        {
            string url = clientContext.Url;
            // EnsureProperty loads the site's custom action collection before the search; only the
            // first action with that name is deleted.
            var action = clientContext.Site.EnsureProperty(s => s.UserCustomActions).FirstOrDefault(ca => ca.Name == ACTIONNAME);

            if (action != null)
            {
                try
                {
                    action.DeleteObject();
                    clientContext.ExecuteQueryRetry();
                }
                catch (Exception ex)
                {
                    _logger.Error($"Error removing UserCustomAction on: {url}", ex);
                    return false;
                }
            }
            DisableAppInDatabase(url, removeSitecollectionRegistration);
            return true;
        }

        /// <summary>
        /// With removeSitecollectionRegistration the row and its queued tasks are deleted and no
        /// status is written. Otherwise the row is kept with status "disabled" and a UTC timestamp,
        /// so the site stays registered.
        /// </summary>
        private void DisableAppInDatabase(string url, bool removeSitecollectionRegistration, string additionalMessage = "")
        {
            // Remove row from Version_Sitecollections so it wont be included in Meldevia sync
            if (removeSitecollectionRegistration)
            {
                RemoveSitecollectionRegistration(url);
                return;
            }

            using (var dal = new MeldeviaContainer())
            {
                var sitecollection = dal.Version_Sitecollections.FirstOrDefault(s => s.Url == url);
                if (sitecollection != null)
                {
                    sitecollection.Status = "disabled";
                    // additionalMessage is appended directly after the timestamp, so it must carry
                    // its own leading separator, as the ", but failed..." text from DisableApp
                    // does.
                    sitecollection.Message = "has been disabled on " + DateTime.UtcNow + additionalMessage;
                    dal.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Uploads with overwrite and returns the File reference obtained by URL before the upload,
        /// so properties loaded on it later come from the uploaded file. If the existing file can
        /// be checked out, it is checked in as a major version together with the upload. The upload
        /// is tried up to four times and the last failure is rethrown.
        /// </summary>
        private Microsoft.SharePoint.Client.File DeployFile(ClientContext clientContext, string folderUrl, string fileName, FileCreationInformation fileCreationInformation)
        {
            var existingFile = clientContext.Site.RootWeb.GetFileByServerRelativeUrl(folderUrl + "/" + fileName);
            bool fileWasCheckedOutInBeforeUpdate = false;
            try
            {
                // Fails, for example, when the file does not exist yet; the flag then stays false
                // and no check-in is queued.
                existingFile.CheckOut();
                clientContext.ExecuteQueryRetry();
                fileWasCheckedOutInBeforeUpdate = true;
            }
            catch (Exception)
            {
                //We couldnt checkout, just contiune as though nothing is wrong.
            }

            // Failed attempts wait 5000, 10000 and 15000 ms as retryCount reaches 1, 2 and 3; the
            // fourth failure makes retryCount 4, which is greater than 3, so the exception is
            // rethrown.
            int retryCount = 0;
            while (true)
            {
                try
                {
                    clientContext.Site.RootWeb.GetFolderByServerRelativeUrl(folderUrl).Files.Add(fileCreationInformation);
                    if (fileWasCheckedOutInBeforeUpdate)
                    {
                        // Queued before the single ExecuteQueryRetry, so the upload and the
                        // check-in reach the server in one request.
                        existingFile.CheckIn("App install", CheckinType.MajorCheckIn);
                    }
                    clientContext.ExecuteQueryRetry();
                }
                catch (Exception)
                {
                    retryCount++;
                    if (retryCount > 3)
                    {
                        throw;
                    }
                    else
                    {
                        Thread.Sleep(5000 * retryCount);
                        continue;
                    }
                }
                // Reached only after a successful query; failed attempts either continue or
                // rethrow.
                break;
            }
            return existingFile;
        }

        /// <summary>
        /// Encodes the text as UTF-8 with Overwrite set, so a file with the same name in the folder
        /// is replaced.
        /// </summary>
        private Microsoft.SharePoint.Client.File DeployFile(ClientContext clientContext, string folderUrl, string fileName, string fileContent)
        {
            var fileCreationInformation = new FileCreationInformation
            {
                Overwrite = true,
                Content = Encoding.UTF8.GetBytes(fileContent),
                Url = folderUrl + '/' + fileName
            };
            return DeployFile(clientContext, folderUrl, fileName, fileCreationInformation);
        }

        /// <summary>
        /// Without languageInput, the language is the tag the language manager maps to the root
        /// web's language, or null if it maps none. The gallery path avoids a double slash for a
        /// root site collection: "/" gives "/_catalogs/wp" and "/sites/a" gives
        /// "/sites/a/_catalogs/wp".
        /// </summary>
        public void DeployWebparts(ClientContext clientContext, string path, string languageInput = null)
        {
            var language = languageInput ?? _languageManager.GetLanguage(clientContext.Site.RootWeb.Language)?.Tag;
            var wpDir = clientContext.Site.ServerRelativeUrl == "/" ? "/_catalogs/wp" : clientContext.Site.ServerRelativeUrl + "/_catalogs/wp";
            DeployWebparts(clientContext, language, wpDir, new DirectoryInfo(path));
        }

        /// <summary>
        /// Deploys a single JSON web part definition, resolving the language and gallery path the
        /// same way as DeployWebparts.
        /// </summary>
        public void DeployWebpart(ClientContext clientContext, string fullWebpartPath, string languageInput = null)
        {
            var language = languageInput ?? _languageManager.GetLanguage(clientContext.Site.RootWeb.Language)?.Tag;
            var wpDir = clientContext.Site.ServerRelativeUrl == "/" ? "/_catalogs/wp" : clientContext.Site.ServerRelativeUrl + "/_catalogs/wp";
            var webpartFile = new FileInfo(fullWebpartPath);
            DeployWebpart(clientContext, language, wpDir, webpartFile);
        }

        /// <summary>
        /// Walks the given folder exactly as DeployWebparts does.
        /// </summary>
        public void DeployWebpartsPartner(ClientContext clientContext, string path, string languageInput = null)
        {
            var language = languageInput ?? _languageManager.GetLanguage(clientContext.Site.RootWeb.Language)?.Tag;
            var wpDir = clientContext.Site.ServerRelativeUrl == "/" ? "/_catalogs/wp" : clientContext.Site.ServerRelativeUrl + "/_catalogs/wp";
            var dir = new DirectoryInfo(path);
            DeployWebparts(clientContext, language, wpDir, dir);
        }


        /// <summary>
        /// Recursive walk: JSON files are deployed only from folders named "Webparts" in any case,
        /// at any depth, and every subfolder is searched, including those inside a Webparts folder.
        /// For example, Modules/News/Webparts/news.json is deployed, but Modules/News/news.json is
        /// not.
        /// </summary>
        private void DeployWebparts(ClientContext clientContext, string language, string wpDir, DirectoryInfo dir)
        {
            if (dir.Name.Equals("Webparts", StringComparison.OrdinalIgnoreCase))
            {
                var themeWebpartFiles = dir.GetFiles("*.json");
                foreach (var webpartFile in themeWebpartFiles)
                {
                    DeployWebpart(clientContext, language, wpDir, webpartFile);
                }
            }
            foreach (var subDir in dir.GetDirectories())
            {
                DeployWebparts(clientContext, language, wpDir, subDir);
            }
        }


        /// <summary>
        /// Skips a definition that deserializes to null, for example an empty file, or whose
        /// FeatureToggle is set but inactive. Otherwise it uploads the definition, sets the gallery
        /// Group and QuickAddGroups fields with translated text and saves the list item in one more
        /// query.
        /// </summary>
        private void DeployWebpart(ClientContext clientContext, string language, string wpDir, FileInfo webpartFile)
        {
            var webpart = JsonConvert.DeserializeObject<Webpart>(System.IO.File.ReadAllText(webpartFile.FullName));
            if (webpart != null)
            {
                if (String.IsNullOrWhiteSpace(webpart.FeatureToggle) || _featureToggleManager.IsActive(webpart.FeatureToggle))
                {
                    // The extension is replaced, not appended: news.json becomes news.webpart.
                    var fileName = Path.GetFileNameWithoutExtension(webpartFile.Name) + ".webpart";

                    // Any existing checkout on the target is undone first; failures such as a
                    // missing file are ignored.
                    EnsureFileIsNotCheckedOut(clientContext, wpDir + "/" + fileName);

                    // The XML declaration is prepended as text because XDocument.ToString does not
                    // include it.
                    var addWebpart = DeployFile(clientContext, wpDir, fileName, "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + webpart.ToXml(_translationManager, language)?.ToString());

                    // Loads the list item behind the uploaded file so that its fields can be set
                    // and saved in the next query.
                    addWebpart.EnsureProperties(f => f.ListItemAllFields);
                    addWebpart.ListItemAllFields["Group"] = _translationManager.Translate(webpart.Group, language, true);

                    if (webpart.QuickAddGroups != null && webpart.QuickAddGroups.Any())
                    {
                        // Stored as a delimited string with the ";#" seed in front: groups A and B
                        // become ";#A;#B;#".
                        addWebpart.ListItemAllFields["QuickAddGroups"] = webpart.QuickAddGroups.Select(g => _translationManager.Translate(g, language, true)).Aggregate(";#", (a, b) => a + b + ";#");
                    }
                    addWebpart.ListItemAllFields.Update();

                    try
                    {
                        clientContext.ExecuteQueryRetry();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }
        }

        /// <summary>
        /// Loads only CheckOutType and undoes any checkout. Every error, including a missing file,
        /// is swallowed so deployment continues.
        /// </summary>
        private static void EnsureFileIsNotCheckedOut(ClientContext clientContext, string fileRelativeUrl)
        {
            try
            {
                var existingWebpart2 = clientContext.Web.GetFileByServerRelativeUrl(fileRelativeUrl);
                if (existingWebpart2.EnsureProperty(f => f.CheckOutType) != CheckOutType.None)
                {
                    existingWebpart2.UndoCheckOut();
                    clientContext.ExecuteQueryRetry();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes folder and file name separately, loads the checkout type and the checked-out user
        /// in an explicit query, and reloads the file after undoing the checkout; errors are
        /// swallowed.
        /// </summary>
        private static void EnsureFileIsNotCheckedOut(ClientContext clientContext, string wpDir, string wpFileName)
        {

            try
            {
                var existingWebpart = clientContext.Web.GetFileByServerRelativeUrl(wpDir + "/" + wpFileName);
                clientContext.Load(existingWebpart, f => f.CheckOutType, f => f.CheckedOutByUser);
                clientContext.ExecuteQueryRetry();
                if (existingWebpart.CheckOutType != CheckOutType.None)
                {
                    existingWebpart.UndoCheckOut();
                    clientContext.Load(existingWebpart);
                    clientContext.ExecuteQueryRetry();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Imports App_Data/SearchConfig/SearchConfiguration.xml at site-subscription level through
        /// the admin context. Any failure, including a missing file, is logged and not rethrown, so
        /// this method never reports an outcome to its caller.
        /// </summary>
        public void ImportSearchConfiguration()
        {
            try
            {
                using (var clientContext = _sharepointContextFactory.GetAppOnlyAdminClientContext())
                {
                    var configPath = System.Web.Hosting.HostingEnvironment.MapPath("~/App_Data/SearchConfig/SearchConfiguration.xml");
                    SearchConfigurationPortability configurationPortability = new SearchConfigurationPortability(clientContext);
                    Microsoft.SharePoint.Client.Search.Administration.SearchObjectOwner owner = new Microsoft.SharePoint.Client.Search.Administration.SearchObjectOwner(clientContext, Microsoft.SharePoint.Client.Search.Administration.SearchObjectLevel.SPSiteSubscription);
                    var configFile = System.IO.File.ReadAllText(configPath);
                    configurationPortability.ImportSearchConfiguration(owner, configFile);
                    clientContext.ExecuteQueryRetry();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Importing the search configuration failed", ex);
            }
        }

        /// <summary>
        /// Writes only the scriptloader, without templates or database updates. Any failure is
        /// logged and returned as false instead of thrown.
        /// </summary>
        public bool EnableApp(string url, Dictionary<string, object> variables, Version currentVersion = null)
        {
            try
            {
                using (var clientContext = !string.IsNullOrEmpty(url) ? _sharepointContextFactory.GetAppOnlyClientContext(url) : _sharepointContextFactory.GetAppOnlyClientContext())
                {
                    SetScriptloader(clientContext, variables, currentVersion);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error enabling app on url: {url}", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Selects the context as InstallApp does: a null or empty url uses the parameterless
        /// app-only context.
        /// </summary>
        public void SetScriptloader(string url, Dictionary<string, object> variables, Version currentVersion = null)
        {
            using (var clientContext = !string.IsNullOrEmpty(url) ? _sharepointContextFactory.GetAppOnlyClientContext(url) : _sharepointContextFactory.GetAppOnlyClientContext())
            {
                SetScriptloader(clientContext, variables, currentVersion);
            }
        }

        /// <summary>
        /// The script declares the variables object, appends Scriptloader.js, optionally defines
        /// the client-side feature toggles and ends with a meldeviaInject call. That call's
        /// arguments are positional, so their order here must match the function's parameters.
        /// Sites that block custom scripts are skipped without an error.
        /// </summary>
        public void SetScriptloader(ClientContext clientContext, Dictionary<string, object> variables, Version currentVersion = null)
        {
            clientContext.Site.EnsureProperties(s => s.UserCustomActions, s => s.ServerRelativeUrl);

            var appUrl = _appSettingsManager.AppUrl;
            // Becomes a JavaScript literal: a quoted string, or the bare token null when the
            // setting is empty.
            var blobUrl = string.IsNullOrEmpty(_appSettingsManager.BlobUrl) ? "null" : ("\"" + _appSettingsManager.BlobUrl + "\"");
            var partnerSources = JsonConvert.SerializeObject(_webResourceManager.GetPartnerSources());

            var ModulesJson = JsonConvert.SerializeObject(_modulesManager.GetCustomModulesFromFileStorage());

            var ScriptResourcesJson = JsonConvert.SerializeObject(
                _modulesManager.GetInternalModulesFromFileStorage().Select(x =>
                                                                 new
                                                                 {
                                                                     ModuleName = x.Title,
                                                                     Sources = x.Scripts
                                                                 }));

            // Counts as on-premises when a client signing certificate path is configured, and is
            // emitted as the JavaScript literal true or false.
            var isOnPrem = (!String.IsNullOrEmpty(_appSettingsManager.GetAppSetting("ClientSigningCertificatePath"))).ToString().ToLower();
            // The dictionary becomes a JSON object literal, so {"a":1} yields var
            // MeldeviaScriptLoaderVars = {"a":1}; followed by a newline.
            var script = $"var {JavascriptVariableName} = " + JsonConvert.SerializeObject(variables) + ";" + Environment.NewLine;
            script += System.IO.File.ReadAllText(System.Web.Hosting.HostingEnvironment.MapPath("~/Base/Scriptloader.js"));
            
            var clientSideFeatureTogglesKVPs = GetClientSideFeatureToggles();
            bool quickAddButtonDisabled = false;
            bool allowInjectionOnBlockedSites = false;
            // The check runs after the script is assembled. A blocked site still reads
            // Scriptloader.js, but no action is written and none is removed.
            if (clientContext.Site.IsNoScriptSite())
            {
                _logger.Info($"Skip installing scriptloader on {clientContext.Url} cause custom scripts blocked");
                return;
            }

            allowInjectionOnBlockedSites = true;
            if (clientSideFeatureTogglesKVPs.Any())
            {
                // Guarded by Any because Aggregate without a seed throws on an empty sequence. The
                // pairs are already quoted, so two toggles give meldeviaClientSideFeatureToggles =
                // {"A" : "1", "B" : "0"};.
                script += "meldeviaClientSideFeatureToggles = {" + clientSideFeatureTogglesKVPs.Aggregate((a, b) => a + ", " + b) + "};";
            }

            // A null currentVersion is sent as "0.0".
            script += "meldeviaInject(" +
                $"\"{currentVersion ?? new Version(0, 0)}\"," +
                "\"" + appUrl + "\", " +
                blobUrl + ", null, null, true, " +
                partnerSources + ", " +
                isOnPrem + ", " +
                quickAddButtonDisabled.ToString().ToLower() + "," +
                ModulesJson + ",null," +
                ScriptResourcesJson + "," +
                "\"" + _appSettingsManager.ClientId + "\"," +
                allowInjectionOnBlockedSites.ToString().ToLower() + ");";

            // Written under ACTIONNAME with sequence 100; the removal of the other action is sent
            // in the same ExecuteQueryRetry.
            clientContext.Site.AddOrUpdateCustomActionScriptBlock("ScriptLink", ACTIONNAME, script, 100);
            clientContext.Site.RemoveCustomAction( CustomActionName);
            clientContext.ExecuteQueryRetry();
        }

        /// <summary>
        /// Returns quoted "key" : "value" fragments. Keys starting with "clientSideFeatureToggle"
        /// are global unless they start with "clientSideFeatureToggle:CDNType-", so the CDNType
        /// setting itself is also emitted as "CDNType". CDNType-Default- keys always apply, and
        /// CDNType-Local- keys override or extend them when CDNType is "Local". For example,
        /// Default-X=1, Local-X=2 and CDNType=Local give "X" : "2".
        /// </summary>
        public IEnumerable<string> GetClientSideFeatureToggles()
        {
            var allAppSettings = _appSettingsManager.GetAllClientSideFeatureToggleAppSettings();

            var globalToggles = allAppSettings
                .Where(kvp =>
                    kvp.Key.StartsWith("clientSideFeatureToggle") &&
                    !kvp.Key.StartsWith("clientSideFeatureToggle:CDNType-"))
                .Select(kvp => "\"" + kvp.Key.Replace("clientSideFeatureToggle:", "") + "\" : \"" + kvp.Value + "\"");

            var devSpecificToggles = allAppSettings
                .Where(kvp =>
                    kvp.Key.StartsWith("clientSideFeatureToggle:CDNType-Default-"))
                .ToDictionary(k => k.Key.Replace("clientSideFeatureToggle:CDNType-Default-", ""), v => v.Value);

            // Without a CDNType setting, only the Default-specific set applies.
            var cdnType = allAppSettings.Keys.Contains("clientSideFeatureToggle:CDNType") ? allAppSettings["clientSideFeatureToggle:CDNType"] : "";

            if(cdnType == "Local") {
                var localSpecificToggles = allAppSettings
                    .Where(kvp =>
                        kvp.Key.StartsWith("clientSideFeatureToggle:CDNType-Local-"))
                    .ToDictionary(k => k.Key.Replace("clientSideFeatureToggle:CDNType-Local-", ""), v => v.Value);

                // A Local value replaces the Default value with the same suffix, and suffixes not
                // in the Default set are added.
                foreach (var key in localSpecificToggles.Keys)
                {
                    if (devSpecificToggles.Keys.Contains(key))
                    {
                        devSpecificToggles[key] = localSpecificToggles[key];
                    }
                    else
                    {
                        devSpecificToggles.Add(key, localSpecificToggles[key]);
                    }
                }
            }

            // Built from the merged dictionary, with the prefixes already stripped from the keys.
            var devToggles = devSpecificToggles.Select(kvp => "\"" + kvp.Key + "\" : \"" + kvp.Value + "\"");

            // Global pairs come first; if a global and a CDN-specific pair share a key, both are
            // emitted and the later one wins in a JavaScript object literal.
            var toggles = globalToggles.Concat(devToggles);

            return toggles;
        }


        private void AddAppPoolAccountToRead(ClientContext clientContext)
        {
        }

        /// <summary>
        /// Sites with publishing infrastructure get the publishing template plus web parts from
        /// ~/Modules and ~/PartnerModules; other sites get only the base template. Errors are
        /// logged with their message and rethrown, so InstallApp marks the installation as failed.
        /// </summary>
        private void SetMeldeviaBase(ClientContext clientContext)
        {
            try
            {
                // Loads the root web and its Id before the template is applied to them.
                clientContext.Site.EnsureProperties(s => s.UserCustomActions, s => s.ServerRelativeUrl, s => s.RootWeb, s => s.RootWeb.Id);

                if (clientContext.Site.IsPublishingInfrastructureEnabled())
                {
                    _templateRepositoryManager.ApplyTemplate("BriretroPublishing", clientContext, clientContext.Site, clientContext.Site.RootWeb);

                    DeployWebparts(clientContext, System.Web.Hosting.HostingEnvironment.MapPath("~/Modules"));
                    DeployWebparts(clientContext, System.Web.Hosting.HostingEnvironment.MapPath("~/PartnerModules"));
                }
                else
                {
                    _templateRepositoryManager.ApplyTemplate("BriretroBase", clientContext, clientContext.Site, clientContext.Site.RootWeb);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// ToList runs the query before the context is disposed, so callers can enumerate the
        /// result afterwards.
        /// </summary>
        public IEnumerable<Version_Sitecollections> GetAllSitecollections()
        {
            using (var dal = new MeldeviaContainer())
            {
                return dal.Version_Sitecollections.ToList();
            }
        }

        /// <summary>
        /// Filters on the exact site type when one is given; a null siteType returns every row.
        /// </summary>
        public IEnumerable<Version_ModernSitecollections> GetModernSitecollections(string siteType = null)
        {
            IQueryable<Version_ModernSitecollections> query = new MeldeviaContainer().Version_ModernSitecollections;
            if (siteType != null)
            {
                query = query.Where(sc => sc.SiteType == siteType);
            }
            return query.ToList();
        }

        private class ScriptLoaderEnvironmentInfo
        {
            public bool IsOnPrem;
            public string AppUrl;
            public string BlobUrl;
            public string MeldeviaVersion;
            public List<Objects.PartnerBundles> PartnerModules;
            public IEnumerable<Objects.ModuleInfo> Modules;

        }

        /// <summary>
        /// Shape of the JSON web part definition files. When FeatureToggle is set, it names a
        /// toggle that must be active for the definition to be deployed.
        /// </summary>
        public class Webpart
        {
            public string FeatureToggle { get; set; }
            public string Type { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public string Content { get; set; }
            public string Group { get; set; }
            public string[] QuickAddGroups { get; set; }

            /// <summary>
            /// Title and Description are translated into the given language, while Content is
            /// written as it stands and ChromeType is fixed to Default. The root webParts element
            /// has no namespace, while all of its descendants use Ns.
            /// </summary>
            public XDocument ToXml(ITranslationManager translationManager, string language)
            {
                XNamespace Ns = "http://schemas.microsoft.com/WebPart/v3";
                var doc = new XDocument(
                    new XElement("webParts",
                    new XElement(Ns + "webPart",
                        new XElement(Ns + "metaData",
                            new XElement(Ns + "type", new XAttribute("name", this.Type))
                        ),
                        new XElement(Ns + "data",
                            new XElement(Ns + "properties",
                                new XElement(Ns + "property", new XAttribute("name", "Title"), new XAttribute("type", "string"), translationManager.Translate(this.Title, language, true)),
                                new XElement(Ns + "property", new XAttribute("name", "Description"), new XAttribute("type", "string"), translationManager.Translate(this.Description, language, true)),
                                new XElement(Ns + "property", new XAttribute("name", "Content"), new XAttribute("type", "string"),this.Content),
                                new XElement(Ns + "property", new XAttribute("name", "ChromeType"), new XAttribute("type", "chrometype"), "Default")
                            )
                        )
                    )));
                return doc;
            }

        }
        #endregion
    }
    #region Mergeables
    public partial class AppLifeCycleManager : IAppLifeCycleManager
    {
        /// <summary>
        /// Returns true, allowing installation, when the hosting site name contains "GUI.Web", when
        /// the check itself throws, or when no other site name is active in the web application
        /// table. The OBJECT_ID guard makes a database without that table return no rows, so it
        /// counts as belonging to this application.
        /// </summary>
        public bool DatabaseBelongsToCurrentMeldeviaApplication()
        {
            var siteName = System.Web.Hosting.HostingEnvironment.SiteName;
            if (siteName.Contains("GUI.Web"))
            {
                return true;
            }
            var databaseBelongsToAnotherSites = false;
            try
            {
                using (var dal = new MeldeviaContainer())
                {
                    // Runs raw SQL on the context's own connection, which is opened and closed
                    // here.
                    var command = dal.Database.Connection.CreateCommand();
                    command.Connection.Open();
                    command.CommandText = @"
                    IF OBJECT_ID('[dbo].[MeldeviaWebApplicationSet]') IS NOT NULL
                     BEGIN
	                    select * from MeldeviaWebApplicationSet
	                    where SiteName != @sitename and status = 'active'
                    END
                    ";
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "sitename";
                    parameter.Value = siteName;
                    command.Parameters.Add(parameter);
                    // Dispatched through the Entity Framework interception pipeline, so registered
                    // command interceptors also see this query.
                    using (var reader = System.Data.Entity.Infrastructure.Interception.DbInterception.Dispatch.Command.Reader(command, new System.Data.Entity.Infrastructure.Interception.DbCommandInterceptionContext()))
                    {
                        databaseBelongsToAnotherSites = reader.HasRows;
                    }
                    command.Connection.Close();
                }
            }
            catch (Exception)
            {
                // Any error, such as an unreachable database, is treated as the database belonging
                // to this application.
                return true;
            }
            
            return !databaseBelongsToAnotherSites;
        }

        /// <summary>
        /// Claims the database for the current hosting site: every other active row becomes
        /// "merged", and this site's row is set to active or created. Everything is saved in one
        /// SaveChanges, after which DatabaseBelongsToCurrentMeldeviaApplication returns true for
        /// this site.
        /// </summary>
        public void MakeDatabaseBelongToCurrentMeldeviaApplication()
        {
            var siteName = System.Web.Hosting.HostingEnvironment.SiteName;
            // ToList materializes the matching rows before they are modified in the loop.
            foreach (var otherSite in _unitOfWork.GetRepository<MeldeviaWebApplication>().Query().Where(x => x.SiteName != siteName && x.Status == "active").ToList())
            {
                otherSite.Status = "merged";
                otherSite.Updated = DateTime.UtcNow;
            }

            // The SiteName filter above keeps this site's own row out of the merge, so it is
            // looked up separately here.
            var currentSite = _unitOfWork.GetRepository<MeldeviaWebApplication>().Query().FirstOrDefault(x => x.SiteName == siteName);
            if (currentSite != null)
            {
                currentSite.Status = "active";
                currentSite.Updated = DateTime.UtcNow;
            }
            else
            {
                _unitOfWork.GetRepository<MeldeviaWebApplication>().Add(new MeldeviaWebApplication()
                {
                    SiteName = siteName,
                    Updated = DateTime.UtcNow,
                    Status = "active"
                });
            }

            _unitOfWork.SaveChanges();
        }

        /// <summary>
        /// Removes a single sitecollection from the Version_Sitecollections table.
        /// </summary>
        /// <param name="url">The site to remove.</param>
        public bool RemoveSitecollectionRegistration(string url)
        {
            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    return false;
                }
                
                // Both deletes run in one batch: queued tasks for the site collection are removed
                // first, while the Id subquery can still find the row, and then the registration
                // row. An unknown URL deletes nothing and still returns true.
                var parameters = new object[] {
                    new System.Data.SqlClient.SqlParameter("url", url)
                };
                _unitOfWork.SqlQuery<Object>(
                    @"DELETE FROM SitecollectionTaskQueue WHERE SitecollectionID IN (SELECT Id FROM Version_Sitecollections WHERE [Url] = @url);
                                               DELETE FROM Version_Sitecollections WHERE [Url] = @url;",
                    parameters).ToList();
            }
            catch (Exception ex)
            {
                _logger.Error($"Error removing sitecollection: {url}", ex);
                return false;
            }
            return true;
        }
        #endregion
    }
}
