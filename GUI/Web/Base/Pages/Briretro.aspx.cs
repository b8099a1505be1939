/*
 * Backs the main configuration page. Page_Load first makes sure SPHostUrl is in the query string,
 * redirecting if it is missing. A request that names an admin action as a query key then runs that
 * action and answers with JSON instead of the page. Public properties expose settings, auth
 * configuration, module lists and feature toggles as strings for the page. Two static page methods
 * serve AJAX calls: one computes which tabs the current user's roles allow, the other returns a
 * profile picture proxy URL. The action delegates read Request when they run, so they only work
 * during a request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Xml.XPath;
using Newtonsoft.Json;
using Briretro.BLL.Managers;
using System.Web.UI;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.UserProfiles;
using Briretro.BLL.Factories;
using System.Security.Policy;
using System.Web.Services;
using System.Web.Script.Services;
using System.IdentityModel.Tokens;
using AuthenticationContext = Microsoft.IdentityModel.Clients.ActiveDirectory.AuthenticationContext;
using Briretro.BLL.Objects;

namespace GUI.Web.Base.Pages
{
    public partial class Briretro : Page
    {
        /// <summary>
        /// Outcome of an admin action, serialized to JSON as the response body; ErrorMessage stays
        /// null on success.
        /// </summary>
        public class ActionResult
        {
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }

            public ActionResult(bool success, string errorMessage = null)
            {
                Success = success;
                ErrorMessage = errorMessage;
            }
        }

        /// <summary>
        /// Maps a query-string key to the admin action it runs. Keys are compared case-sensitively
        /// against the request's query keys. The install and uninstall delegates catch their own
        /// exceptions, but a failure in clearCache propagates out of Page_Load.
        /// </summary>
        private readonly Dictionary<string, Func<ActionResult>> Actions;
        private readonly ISitecollectionTaskManager _sitecollectionUpgradeManager;
        private readonly AppLifeCycleManager _appLifeCycleManager;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly IModulesManager _modulesManager;
        private readonly IRightsManager _rightsManager;
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly IWebResourceManager _webResourceManager;
        private readonly ProfilePictureManager _profilePictureManager;
        private readonly IConfigurationManager _configurationManager;
        internal readonly ICacheManager _cacheManager;
        private readonly IFeatureToggleManager _featureToggleManager;
        private bool? isAdminTabAvailable = null;
        private readonly IEnumerable<MeldeviaRole> ModulePermissions = Permissions.GetMeldeviaModuleRoles();

        /// <summary>
        /// Resolves each dependency from the IoC container and builds the action table. The install
        /// and uninstall actions read the SPHostUrl query value at the moment they run, not when
        /// the table is built.
        /// </summary>
        public Briretro()
        {
            _appSettingsManager = global::Briretro.BLL.IoC.Ioc.Resolve<IAppSettingsManager>();
            _sharepointContextFactory = global::Briretro.BLL.IoC.Ioc.Resolve<ISharepointContextFactory>();
            _rightsManager = global::Briretro.BLL.IoC.Ioc.Resolve<IRightsManager>();
            _appLifeCycleManager = global::Briretro.BLL.IoC.Ioc.Resolve<AppLifeCycleManager>();
            _modulesManager = global::Briretro.BLL.IoC.Ioc.Resolve<IModulesManager>();
            _configurationManager = global::Briretro.BLL.IoC.Ioc.Resolve<IConfigurationManager>();
            _webResourceManager = global::Briretro.BLL.IoC.Ioc.Resolve<IWebResourceManager>();
            _profilePictureManager = global::Briretro.BLL.IoC.Ioc.Resolve<ProfilePictureManager>();
            _cacheManager = global::Briretro.BLL.IoC.Ioc.Resolve<ICacheManager>();
            _featureToggleManager = global::Briretro.BLL.IoC.Ioc.Resolve<IFeatureToggleManager>();
            _sitecollectionUpgradeManager = global::Briretro.BLL.IoC.Ioc.Resolve<ISitecollectionTaskManager>();
            Actions = new Dictionary<string, Func<ActionResult>>
            {
                { "clearCache", () => { _cacheManager.RemoveAll(); return new ActionResult(true); } },
                { "installOrUpgrade", () => {
                    // Exceptions become a failed ActionResult carrying the message, which
                    // Page_Load turns into HTTP 500.
                    try{
                        _sitecollectionUpgradeManager.EnqueueInstall(Request.QueryString["SPHostUrl"]);
                        return new ActionResult(true); }
                    catch (Exception e) { return new ActionResult(false, e.Message); }
                } },
                { "uninstall", () => {
                    try{
                        _appLifeCycleManager.DisableApp(Request.QueryString["SPHostUrl"], true);
                        return new ActionResult(true); }
                    catch (Exception e) { return new ActionResult(false, e.Message); }
                } }
            };
        }

        /// <summary>
        /// Returns true for every user, as do IsAnalyticsTabAvailable, IsModulesTabAvailable and
        /// IsCustomModulesTabAvailable. The per-role answers are computed by the static
        /// avaliableTabs method.
        /// </summary>
        public bool IsAdminTabAvailable
        {
            get
            {
                return true;
            }
        }

        public string GetMeldeviaVersion
        {
            // Reads the current configuration version and converts it to text on each access.
            get { return _configurationManager.GetCurrentMeldeviaConfigurationVersion().ToString(); }
        }
        public string SessionId
        {
            get
            {
                // Falls back to a new random GUID when there is no session cookie, so each read
                // then returns a different value.
                return Request.Cookies["ASP.NET_SessionId"]?.Value ?? Guid.NewGuid().ToString();
            }
        }
        public string IframeModulesEnabled
        {
            get
            {
                // A missing setting defaults to the text "true"; the value is returned as a
                // string, not parsed.
                return _appSettingsManager.GetAppSetting("CustomModules:IframeModulesEnabled") ?? "true";
            }
        }

        public bool IsAnalyticsTabAvailable
        {
            get
            {
                return true;
            }
        }
        public bool IsModulesTabAvailable
        {
            get
            {
                return true;
            }
        }

        public bool IsCustomModulesTabAvailable
        {
            get
            {
                return true;
            }
        }  

        public string BlobUrl
        {
            get
            {
                return _appSettingsManager.BlobUrl;
            }
        }

        public string PartnerModulesBundle
        {
            get { return JsonConvert.SerializeObject(_webResourceManager.GetPartnerSources()); }
        }

        public string InternalModules
        {
            // Only Title and Scripts of each internal module are kept, serialized as a JSON array
            // of objects with those two properties.
            get { return JsonConvert.SerializeObject(_modulesManager.GetInternalModulesFromFileStorage().Select(x => new { x.Title, x.Scripts })); }
        }

        public string MeldeviaClientSideFeatureToggles
        {
            get
            {
                // Emits a JavaScript statement. The toggles are joined with ', ' inside braces, so
                // each entry must already be a 'name: value' fragment for the result to be a valid
                // object literal. For example, entries 'a: true' and 'b: false' produce var
                // meldeviaClientSideFeatureToggles = {a: true, b: false};. An empty list yields
                // null instead, which also avoids Aggregate without a seed, since that throws on
                // an empty sequence.
                var toggles = _appLifeCycleManager.GetClientSideFeatureToggles();
                if (toggles.Any())
                {
                    return "var meldeviaClientSideFeatureToggles = {" + toggles.Aggregate((a, b) => $"{a}, {b}") + "};";
                }
                return "var meldeviaClientSideFeatureToggles = null;";
            }
        }

        public string Username { get; set; }
        public string UserPictureUrl { get; set; }
        public string LoginName { get; set; }
        /// <summary>
        /// Builds a JavaScript object literal with the client id and a Microsoft login authority
        /// path ending in the tenantId app setting. It is not strict JSON: keys are unquoted and
        /// strings single-quoted, so values containing a quote would break it. redirectUri is left
        /// empty.
        /// </summary>
        public string MsalConfigAuth
        {
            get
            {
                IAppSettingsManager _appSettingsManager = global::Briretro.BLL.IoC.Ioc.Resolve<IAppSettingsManager>();
                string tenantId = _appSettingsManager.GetAppSetting("tenantId");
                string clientId = _appSettingsManager.ClientId;

                return @"{
                    clientId :'" + clientId + @"',
                    authority : 'https://login.microsoftonline.com/" + tenantId + @"',
                    redirectUri : '',
                    navigateToLoginRequestUrl : true
                }";
            }
        }


        public string LoginAuthScopes
        {
            get
            {
                // A trailing slash is added if missing, so the first scope is the site URL
                // followed by '.default'. For example, a setting ending in 'sites' becomes
                // 'sites/.default', followed by the openid and profile scopes.
                string scope = global::Briretro.BLL.IoC.Ioc.Resolve<IAppSettingsManager>().GetAppSetting("TenantSiteUrl");
                if (!scope.EndsWith("/"))
                {
                    scope = scope + "/";
                }

                return "[\"" + scope + ".default\", \"openid\", \"profile\"]";
            }
        }
        /// <summary>
        /// Returns true; Page_Load checks it to choose the branch that ensures SPHostUrl and
        /// handles admin actions.
        /// </summary>
        public bool isOnline
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Tenant site URL from app settings, or an empty string; Page_Load uses it to fill a
        /// missing SPHostUrl.
        /// </summary>
        public string SPHostUrl { get { return _appSettingsManager.GetAppSetting("tenantsiteurl") ?? ""; } }
        public string SPLanguage { get { return "en-US"; } }
        public string SPClientTag { get { return "1"; } }
        public string SPProductNumber { get { return "16.0.25124.12006"; } }

        public bool isPageReady { get; set; }
        /// <summary>
        /// True whenever the query contains an SPHostUrl value, including an empty one.
        /// </summary>
        public bool isReadyToLoad { get { return Request.QueryString["SPHostUrl"] != null; } }

        protected void Page_Load(object sender, EventArgs e)
        {
            string key = String.Empty;
            Uri locationUrl;
            if (isOnline)
            {
                // Treats a missing or empty SPHostUrl as absent and redirects with SPHostUrl taken
                // from settings. For example, a path with query ?x=1 becomes that path with
                // ?x=1&SPHostUrl=<encoded tenant URL>. With no query, the separator is '?'
                // instead.
                if (string.IsNullOrEmpty(Request.QueryString["SPHostUrl"] ?? ""))
                {
                    var baseUr = Request.Url.GetLeftPart(UriPartial.Path);
                    var query = Request.Url.Query;
                    var queryStart = string.IsNullOrEmpty(query) ? "?" : "&";
                    string url;
                    if (query.Contains("SPHostUrl"))
                    {
                        url = Request.Url.AbsoluteUri;
                    }
                    else
                    {
                        url = baseUr + query + queryStart + "SPHostUrl=" + HttpUtility.UrlEncode(this.SPHostUrl);
                    }
                    Response.Redirect(url, endResponse: true);
                    return;
                }
                // Runs the first query key that names an action. When several action keys are
                // present, their order in the query string decides which one runs.
                key = Request.QueryString.AllKeys.Intersect(Actions.Keys).FirstOrDefault();
                if (key != null)
                {
                    // Clears anything buffered so the body is JSON only. Users outside every admin
                    // role get 403 with a failed ActionResult, and the action is never invoked.
                    Response.Clear();
                    Response.ContentType = "application/json";
                    if (!_rightsManager.IsCurrentUserInAnyMeldeviaRole(Permissions.GetMeldeviaAdminRoles().ToArray()))
                    {
                        Response.StatusCode = 403;
                        Response.Write(JsonConvert.SerializeObject(new ActionResult(false, "Only Meldevia administrators may do this")));
                        Response.End();
                        return;
                    }
                    var result = Actions[key].Invoke();
                    // A failed action still returns its JSON body, but with status 500.
                    if (!result.Success)
                    {
                        Response.StatusCode = 500; // to bubble as error to client
                    }
                    Response.Write(JsonConvert.SerializeObject(result));
                    // Response.End stops further page processing, so no page markup follows the
                    // JSON.
                    Response.End();
                    return;
                }
                // Reached only when no action key is present; evaluates the page's data-binding
                // expressions before rendering.
                DataBind();
                return;
            }

            try
            {
                var redirectionStatus = _sharepointContextFactory.CheckRedirectionStatus(out locationUrl);

                switch (redirectionStatus)
                {
                    case RedirectionStatus.Ok:
                        {
                            if (Request.HttpMethod == "POST" && _featureToggleManager.IsActive("RedirectConfigurationToAllowRefresh"))
                            {
                                Response.Redirect(Request.RawUrl);
                            }
                            var clientContext = _sharepointContextFactory.GetClientContext();
                            var spPeopleManager = new PeopleManager(clientContext);

                            var personProperties = spPeopleManager.GetMyProperties();
                            clientContext.Load(personProperties, p => p.DisplayName, p => p.Email, p => p.AccountName);
                            clientContext.Load(clientContext.Web.CurrentUser);
                            clientContext.ExecuteQueryRetry();
                            Username = personProperties.DisplayName;
                            UserPictureUrl = _profilePictureManager.GetProxyUrl(personProperties.AccountName, Request.QueryString["SPHostUrl"]);
                            this.Context.Items["loginName"] = LoginName = clientContext.Web.CurrentUser.LoginName.Split('|').Last();
                            break;
                        }
                    case RedirectionStatus.ShouldRedirect:
                        Response.Redirect(locationUrl.AbsoluteUri, endResponse: true);
                        break;
                    case RedirectionStatus.CanNotRedirect:
                        Response.Write("An error occurred while processing your request.");
                        Response.End();
                        break;
                    case RedirectionStatus.RedirectWhenTenantSiteUrlIsEmpty:
                        Response.Redirect(Request.Url.AbsolutePath + "?SPHostUrl=" + Request.QueryString["SPHostUrl"]);
                        break;
                }
            }
            catch (Exception ex)
            {
                if (_featureToggleManager.IsActive("HandleConfigurationTokenExpired"))
                {
                    if (ex is SecurityTokenExpiredException)
                    {
                        Response.Clear();
                        Response.Write("Token expired. <a href='" + _appSettingsManager.AppUrl + "/Base/Pages/Configuration.aspx?SPHostUrl=" + Request.QueryString["SPHostUrl"] + "'>Click here to reload the configuration page</a>");
                        Response.End();
                        return;
                    }
                }
                else
                {
                    throw;
                }
            }

            key = Request.QueryString.AllKeys.Intersect(Actions.Keys).FirstOrDefault();
            if (key != null)
            {
                Response.Clear();
                Response.ContentType = "application/json";
                if (!_rightsManager.IsCurrentUserInAnyMeldeviaRole(Permissions.GetMeldeviaAdminRoles().ToArray()))
                {
                    Response.StatusCode = 403;
                    Response.Write(JsonConvert.SerializeObject(new ActionResult(false, "Only Meldevia administrators may do this")));
                    Response.End();
                    return;
                }
                var result = Actions[key].Invoke();
                if (!result.Success)
                {
                    Response.StatusCode = 500; // to bubble as error to client
                }
                Response.Write(JsonConvert.SerializeObject(result));
                Response.End();
                return;
            }
            DataBind();
        }

        /// <summary>
        /// Page method callable by AJAX GET that computes each tab flag from the current user's
        /// roles. Modules: tenant admin or any module role. Custom modules: custom module manager.
        /// Admin: any admin role. Analytics: tenant admin, site admin or the page-management role.
        /// Any exception returns every flag false with the exception stored in Ex.
        /// </summary>
        [WebMethod]
        [ScriptMethod(UseHttpGet = true)]
        public static AvaliableTabs avaliableTabs()
        {
            try
            {
                IRightsManager _rightsManager = global::Briretro.BLL.IoC.Ioc.Resolve<IRightsManager>();

                var moduleTab =
                _rightsManager.IsCurrentUserInAnyMeldeviaRole(MeldeviaRole.MeldeviaTenantAdmin)
                || _rightsManager.IsCurrentUserInAnyMeldeviaRole(Permissions.GetMeldeviaModuleRoles().ToArray());

                var customModule = _rightsManager.IsCurrentUserInAnyMeldeviaRole(MeldeviaRole.MeldeviaCustomModuleManager);

                var adminTab = _rightsManager.IsCurrentUserInAnyMeldeviaRole(Permissions.GetMeldeviaAdminRoles().ToArray());

                var analyticsTab = _rightsManager.IsCurrentUserInAnyMeldeviaRole(MeldeviaRole.MeldeviaTenantAdmin)
                || _rightsManager.IsCurrentUserInAnyMeldeviaRole(MeldeviaRole.MeldeviaSiteAdmin)
                || _rightsManager.IsCurrentUserInAnyMeldeviaRole(MeldeviaRole.MeldeviaPageManagment);


                return new AvaliableTabs
                {
                    IsModulesTabAvailable = moduleTab,
                    IsCustomModulesTabAvailable = customModule,
                    IsAdminTabAvailable = adminTab,
                    IsAnalyticsTabAvailable = analyticsTab
                };
            }
            catch (Exception e)
            {
                return new AvaliableTabs
                {
                    Ex = e,
                    IsModulesTabAvailable = false,
                    IsCustomModulesTabAvailable = false,
                    IsAdminTabAvailable = false,
                    IsAnalyticsTabAvailable = false
                };
            }
        }

        /// <summary>
        /// Page method for AJAX calls. It strips one trailing slash from SPHostUrl, then asks
        /// ProfilePictureManager for the proxy URL. Any failure, including a null SPHostUrl,
        /// returns an empty string.
        /// </summary>
        [WebMethod]
        [ScriptMethod]
        public static string getUserProfilePicture(string accountName, string SPHostUrl)
        {
            try
            {
                if (SPHostUrl.EndsWith("/")) SPHostUrl = SPHostUrl.Substring(0, SPHostUrl.Length - 1);
                var _profilePictureManager = global::Briretro.BLL.IoC.Ioc.Resolve<ProfilePictureManager>();
                return _profilePictureManager.GetProxyUrl(accountName, SPHostUrl);
            }
            catch (Exception ex)
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Result returned by avaliableTabs; Logs starts as an empty string and Ex is set only when
    /// role checks throw.
    /// </summary>
    public class AvaliableTabs
    {
        public bool IsModulesTabAvailable { get; set; }
        public bool IsCustomModulesTabAvailable { get; set; }
        public bool IsAdminTabAvailable { get; set; }
        public bool IsAnalyticsTabAvailable { get; set; }
        public string Logs { get; set; } = "";
        public Exception Ex { get; set; }
    }
}
