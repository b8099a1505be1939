using Briretro.BLL.Factories;
using Briretro.BLL.Managers;
using Briretro.BLL.Strategi;
using Microsoft.SharePoint.Client;

namespace TemplateManager.BLL.Actions
{
    /// <summary>
    /// What an action works with: the context, the web the template is applied to, the folder of the template's files
    /// and the application's services.
    /// </summary>
    public class ActionUtils
    {
        public ActionUtils(ILogger logger, IFileStorageManager fileStorageManager, IFeatureToggleManager featureToggleManager,
            ISharepointContextFactory sharepointContextFactory, IAppSettingsManager appSettingsManager, SetValueForCultureStrategy setValueForCultureStrategy)
        {
            Logger = logger;
            FileStorageManager = fileStorageManager;
            FeatureToggleManager = featureToggleManager;
            SharepointContextFactory = sharepointContextFactory;
            AppSettingsManager = appSettingsManager;
            SetValueForCultureStrategy = setValueForCultureStrategy;
        }

        public ClientContext Context { get; set; }
        public Web Web { get; set; }
        public string TemplateRoot { get; set; }
        public ILogger Logger { get; }
        public IFileStorageManager FileStorageManager { get; }
        public IFeatureToggleManager FeatureToggleManager { get; }
        public ISharepointContextFactory SharepointContextFactory { get; }
        public IAppSettingsManager AppSettingsManager { get; }
        public SetValueForCultureStrategy SetValueForCultureStrategy { get; }

        /// <summary>How the template is applied: whether the urls of deployed files have their variables replaced.</summary>
        public ActionEnvironment Env { get; } = new ActionEnvironment();

        /// <summary>
        /// Replaces the template variables in the text: {Web.FullUrl} is the absolute URL of the web.
        /// </summary>
        public string ReplaceVariables(string value)
        {
            // Null, empty or placeholder-free text is returned unchanged, so the web's Url is only
            // fetched when it is needed.
            if (string.IsNullOrEmpty(value) || !value.Contains("{Web.FullUrl}"))
            {
                return value;
            }
            // Every occurrence is replaced by the web's Url, which is loaded on first use. Web
            // must be set by then.
            return value.Replace("{Web.FullUrl}", Web.EnsureProperty(w => w.Url));
        }

        /// <summary>Sends the context's pending requests, so the next one goes with the token its request handler gives then.</summary>
        public void RefreshToken()
        {
            // Requires Context to be set, so this can only run during Deploy.
            Context.ExecuteQueryRetry();
        }

        /// <summary>The unique id of the page layout file with the (site-relative or server-relative) url in the master page gallery.</summary>
        public string GetGuidForPageLayout(string url)
        {
            var site = Context.Site;
            // A url starting with "/" is taken as server-relative. Otherwise it is joined to the
            // site collection's url: site "/sites/a/" and "_catalogs/masterpage/x.aspx" give
            // "/sites/a/_catalogs/masterpage/x.aspx".
            var path = url.StartsWith("/") ? url : site.EnsureProperty(s => s.ServerRelativeUrl).TrimEnd('/') + "/" + url;
            var item = site.RootWeb.GetFileByServerRelativeUrl(path).ListItemAllFields;
            Context.Load(item, i => i["UniqueId"]);
            Context.ExecuteQueryRetry();
            // Null when the item has no UniqueId value.
            return item["UniqueId"]?.ToString();
        }
    }

    public class ActionEnvironment
    {
        public bool ReplaceInLocalFiles { get; set; }
    }
}
