using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;
using System.Web.Hosting;
using Autofac;
using Briretro.BLL.Common.Extensions;
using Briretro.BLL.Configuration;
using Briretro.BLL.Context;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Timerjobs;
using Briretro.BLL.WebApiFilters;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;
using BusinessApp.DAL.EF;
using BusinessApp.DAL.UnitOfWork;
using Newtonsoft.Json.Serialization;
using Noticeboard.BLL.SearchSite;
using Noticeboard.BLL.SearchSite.Actions;
using Noticeboard.BLL.SharePointSync.Data;
using Noticeboard.BLL.SharePointSync.Data.Database;
using Noticeboard.BLL.SharePointSync.Data.SharePoint;
using Noticeboard.IL;

namespace GUI.Web
{
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            Stubs.MonoHost.BackgroundWorkHost.Register();
            GlobalConfiguration.Configure(Register);
            // Runs after Configure because Register is what builds and assigns Ioc.Container.
            _timerJobRunner = Start(Ioc.Container);
        }

        /// <summary>
        /// Kept in a static field so the runner started at application start stays referenced.
        /// </summary>
        private static MeldeviaTimerJobRunner _timerJobRunner;

        /// <summary>
        /// Signs in the user of a page request (the admin page and its page methods) by its bearer token, as the token filter does for the routes.
        /// </summary>
        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {
            // Requests without an Authorization header are not validated here, and neither are
            // requests for anything other than .aspx pages.
            if (Request.CurrentExecutionFilePathExtension == ".aspx" && !string.IsNullOrEmpty(Request.Headers["Authorization"]))
            {
                Ioc.Resolve<ISharepointContextFactory>().ValidateToken();
            }
        }

        /// <summary>
        /// Starts the modules (ApplicationStart, then ApplicationReady) and the timer-job runner; returns the runner.
        /// </summary>
        public static MeldeviaTimerJobRunner Start(ILifetimeScope scope)
        {
            var modules = scope.Resolve<IEnumerable<IMeldeviaModule>>().ToList();
            // Every module's ApplicationStart runs before the runner starts, and ApplicationReady
            // runs only after it has started. ToList makes both calls go to the same module
            // instances. An exception in any step stops the steps after it.
            modules.ForEach(x => x.ApplicationStart());
            var runner = scope.Resolve<MeldeviaTimerJobRunner>();
            runner.Start();
            modules.ForEach(x => x.ApplicationReady());
            return runner;
        }

        /// <summary>
        /// Builds the container and registers Web API: attribute routes, controllers from the container, the global filters and the exception logger.
        /// </summary>
        public static void Register(HttpConfiguration config)
        {
            Stubs.SqlServer.SqlServerStandIn.Register();
            // Directory.CreateDirectory does nothing when the folder already exists, so repeated
            // starts need no check. It runs before the databases are created.
            Directory.CreateDirectory((string)AppDomain.CurrentDomain.GetData("DataDirectory"));
            MeldeviaContainer.CreateDatabaseIfMissing();
            BusinessAppContainer.CreateDatabaseIfMissing();
            Ioc.Container = BuildContainer();
            config.DependencyResolver = new IocDependencyResolver(Ioc.Container);
            config.MapHttpAttributeRoutes();
            // With IgnoreSerializableAttribute set, types marked [Serializable] are written by
            // their public members rather than by their fields.
            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new DefaultContractResolver { IgnoreSerializableAttribute = true };
            config.Filters.Add(new LicenseCheckFilter());
            config.Filters.Add(new ValidateTokenFilter());
            config.Filters.Add(new EnsurePrincipalGroupsFilter());
            // Resolved from the container, so this line must stay after Ioc.Container has been
            // assigned above.
            config.Services.Add(typeof(IExceptionLogger), Ioc.Resolve<AzureInsightsTelemetryLogger>());
        }

        public static IContainer BuildContainer()
        {
            var builder = new ContainerBuilder();
            var assembly = typeof(Global).Assembly;
            // Registers every type of this assembly except attributes and exceptions, as itself
            // and as each of its interfaces declared in this assembly. The explicit registrations
            // below come later, and in Autofac the last registration of a service becomes its
            // default, so they replace any scanned match.
            builder.RegisterAssemblyTypes(assembly)
                .Where(t => !typeof(Attribute).IsAssignableFrom(t) && !typeof(Exception).IsAssignableFrom(t))
                .AsSelf()
                .As(t => t.GetInterfaces().Where(i => i.Assembly == assembly));
            builder.RegisterType<WebContextData>().As<IContextData>();
            // The container never disposes these units of work; whoever resolves one owns it and
            // must dispose it.
            builder.RegisterType<UnitOfWork>().As<IUnitOfWork>().ExternallyOwned();
            builder.RegisterType<BusinessAppUnitOfWork>().As<IBusinessAppUnitOfWork>().ExternallyOwned();
            builder.RegisterType<AzureSaaSCacheManager>().As<ICacheManager>();
            builder.RegisterType<SharepointContextFactoryAutoSelect>().As<ISharepointContextFactory>();
            builder.RegisterType<OnPremAdManager>().As<IADManager>();
            // One shared instance for the lifetime of the container.
            builder.RegisterType<BusinessAppIntegration>().SingleInstance();
            builder.RegisterType<SyncDatabaseService>().As<ISyncDatabaseService>();
            // The sync-state services and the service they decorate share one unit of work.
            builder.Register(c => { var uow = c.Resolve<IUnitOfWork>(); return new SyncChannelsDatabaseService(uow, new SyncDatabaseService(uow)); })
                .As<ISyncChannelsDatabaseService>();
            // As with the channels service, each resolution creates a new unit of work, shared by
            // this service and the SyncDatabaseService it wraps. It is externally owned, so the
            // container never disposes it.
            builder.Register(c => { var uow = c.Resolve<IUnitOfWork>(); return new SyncNewsDatabaseService(uow, new SyncDatabaseService(uow), c.Resolve<IAppSettingsManager>(), c.Resolve<IConfigurationManager>()); })
                .As<ISyncNewsDatabaseService>();
            builder.RegisterType<SharePointStorage>().As<ISharePointStorage>();
            // The Noticeboard's SharePoint objects (context, web, News list) are shared by the sync classes of a lifetime scope.
            builder.RegisterType<NoticeboardDatastore>().As<INoticeboardDatastore>().InstancePerLifetimeScope();
            // The search-center setup, in order: the publishing infrastructure (display templates are published), the display
            // templates, the result redirect script, the search configuration of the search center's web and of the tenant.
            builder.Register(c =>
            {
                var contextFactory = c.Resolve<ISharepointContextFactory>();
                var logger = c.Resolve<ILogger>();
                var folder = HostingEnvironment.MapPath("~/Modules/Noticeboard/SearchSite");
                return new SearchSiteInstaller(logger, new ISearchSiteInstallationAction[]
                {
                    new ActivateSiteFeature(contextFactory, PublishingExtensions.PublishingInfrastructureFeatureId),
                    new AddDisplayTemplates(logger, contextFactory, folder),
                    new SetResultRedirectUrl(contextFactory),
                    new ImportSearchConfiguration(contextFactory, Path.Combine(folder, "SearchConfiguration.xml")),
                    new ImportSearchConfigurationTenant(contextFactory, logger, Path.Combine(folder, "SearchConfiguration.xml"))
                });
            });
            return builder.Build();
        }
    }
}
