/*
 * Timer job that moves business-app sites in the Creating status through provisioning of their
 * SharePoint site collection. Each pass reads every Creating site, finds its in-progress site
 * repository by URL and advances that repository's status: activating publishing, installing,
 * setting external sharing, recording the root web and syncing role definitions. Waits are polled
 * on later passes, with a 60-minute retry per stage and a five-hour limit counted from the
 * creation request. Failures, and sites whose repository never appears within two hours, end in
 * Error with the URL cleared and a failure email to the requester.
 */
using BusinessApp.AppService.V2.DomainLogic.Emails;
using BusinessApp.BLL.Managers;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Briretro.BLL;
using Briretro.BLL.Common.Extensions;
using Briretro.BLL.Events;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Factories;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.WebHooks.Events.BusinessApp;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.Repository;
using Briretro.DAL.UnitOfWork;

namespace SiteRepositoryManager.BLL.Timers
{
    /// <summary>
    /// The job keeps no per-run state of its own. Every Execute pass re-reads sites and
    /// repositories from the database, so progress lives entirely in the stored statuses.
    /// </summary>
    public class InstallNewlyCreatedSiteCollectionsTimerjob : IMeldeviaTimerJob
    {
        /// <summary>
        /// This limit is measured from the site's latest Creating history entry, not from the
        /// repository's last status change. Once it has passed, the publishing and installation
        /// waits are abandoned through HandleError.
        /// </summary>
        private const int SiteIntallationTimeoutHours = 5;
        /// <summary>
        /// Two units of work are used. This one holds site repositories, web sites and principals,
        /// while _buow holds the BA_ site entities, and each one is saved on its own.
        /// </summary>
        private readonly IUnitOfWork _uow;
        private readonly ILogger _logger;
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly IAppLifeCycleManager _appLifeCycleManager;
        private readonly Manager.ISiteRepositoryManager _siteRepositoryManager;
        private readonly IBusinessAppUnitOfWork _buow;
        private readonly BusinessAppEmailSender _emailSender;
        private readonly IWebHooksInvoker _webHooksInvoker;
        private readonly ISitecollectionTaskManager _sitecollectionUpgradeManager;
        private readonly ISharePointSiteManager _sharePointSiteManager;
        private readonly IFeatureToggleManager _featureToggleManager;

        public string Name => "BusinessApp Install newly created sitecollections";

        public int TimeoutAfterHoursDefaultValue => 6;

        /// <summary>
        /// Most passes move a repository by one status, so the stages are spread over several runs
        /// at this interval.
        /// </summary>
        public int DefaultIntervalInMinutes => 3;

        public InstallNewlyCreatedSiteCollectionsTimerjob(IUnitOfWork uow, IBusinessAppUnitOfWork buow, ILogger logger, ISharepointContextFactory sharepointContextFactory, IAppLifeCycleManager appLifeCycleManager, Manager.ISiteRepositoryManager siteRepositoryManager, BusinessAppEmailSender emailSender, IWebHooksInvoker webHooksInvoker, ISitecollectionTaskManager sitecollectionUpgradeManager, ISharePointSiteManager sharePointSiteManager, IFeatureToggleManager featureToggleManager)
        {
            _uow = uow;
            _buow = buow;
            _logger = logger;
            _sharepointContextFactory = sharepointContextFactory;
            _appLifeCycleManager = appLifeCycleManager;
            _siteRepositoryManager = siteRepositoryManager;
            _emailSender = emailSender;
            _webHooksInvoker = webHooksInvoker;
            _sitecollectionUpgradeManager = sitecollectionUpgradeManager;
            _sharePointSiteManager = sharePointSiteManager;
            _featureToggleManager = featureToggleManager;
        }

        public void Execute()
        {
            // Only sites still marked Creating are considered. The list is materialized before the
            // loop, which then issues further queries and saves for each site.
            List<BA_Site> sitesCreating = _buow.GetRepository<BA_Site>().Query().Where(x => x.Status == SiteStatus.Creating).ToList();
            IRepository<SiteRepository> siteRepoRepo = _uow.GetRepository<SiteRepository>();

            _logger.Info($"Sites in state creating '{sitesCreating.Count}'");
            foreach (BA_Site site in sitesCreating)
            {
                _logger.Info($"Checking site '{site.Url}'");
                // Matches the site to a business-app repository by URL, ignoring case, and only
                // while the repository is in one of four in-progress statuses. A repository in any
                // other status leaves siteRepository null, and the site then takes the two-hour
                // timeout branch below.
                SiteRepository siteRepository = siteRepoRepo.Query(x => x.RepositoryConfig).FirstOrDefault(x =>
                    x.Type == RepositoryType.BusinessApp
                    &&
                    (
                        x.Status == RepositoryStatus.CreatingSiteCollection
                        || x.Status == RepositoryStatus.ActivatingFeature
                        || x.Status == RepositoryStatus.ActivatingPublishing
                        || x.Status == RepositoryStatus.InstallingSitecollection
                    ) && x.Url.ToLower() == site.Url.ToLower());
                // This is the latest Creating history entry. Its Created time starts the five-hour
                // limit, and its CreatedBy is the requester who is emailed on failure.
                var siteHistoryCreating = _buow.GetRepository<BA_SiteHistory>().Query().Where(x => x.Site.Id == site.Id && x.StatusSetTo == SiteStatus.Creating).OrderByDescending(x => x.Created).FirstOrDefault();
                var requestedByPrincipal = siteHistoryCreating.CreatedBy;
                if (siteRepository != null)
                {
                    _logger.Info($"Working on Sitecollection '{siteRepository.Url}' with status '{siteRepository.Status}'");
                    // Until SharePoint reports that the site collection exists, the site is
                    // skipped and checked again on a later run.
                    if (!_sharePointSiteManager.DoesSharePointSiteExist(siteRepository.Url))
                    {
                        _logger.Info($"SiteRepository not fully created yet: {siteRepository.Url}");
                        continue;
                    }

                    // One app-only context per site is shared by every case below. It is disposed
                    // when the site is done, including when continue leaves early.
                    using (var clientContext = _sharepointContextFactory.GetAppOnlyClientContext(siteRepository.Url))
                    {
                        try
                        {
                            // Repository statuses form a chain: CreatingSiteCollection, then
                            // ActivatingPublishing when publishing is enabled, then
                            // InstallingSitecollection, CreatingSite during the install, and
                            // finally Installed. Any exception escaping the switch reaches the
                            // catch below, which fails the site through HandleError.
                            switch (siteRepository.Status)
                            {
                                case RepositoryStatus.CreatingSiteCollection:
                                    _logger.Info($"Sitecollection '{siteRepository.Url}' created");
                                    // This case is entered once the site exists in SharePoint. It
                                    // is also re-entered by goto from ActivatingPublishing to
                                    // restart activation, so the webhook event is raised again on
                                    // each restart.
                                    _uow.SaveChanges();
                                    _webHooksInvoker.Invoke(new BusinessAppSharePointSiteCollectionActivatingEvent(site.Id, siteRepository.Url));
                                    if (siteRepository.RepositoryConfig.EnablePublishing)
                                    {
                                        siteRepository.Status = RepositoryStatus.ActivatingPublishing;
                                        siteRepository.StatusLastChanged = DateTimeOffset.Now;
                                        _uow.SaveChanges();

                                        _logger.Info($"Activating Feature SharePoint Server Publishing Infrastructure on Sitecollection '{siteRepository.Url}'");
                                        _uow.SaveChanges();
                                        // Activation runs in the background and is not awaited.
                                        // This pass ends at ActivatingPublishing and later passes
                                        // poll for the feature. A failed activation is only
                                        // logged, which leaves the ActivatingPublishing timeouts
                                        // to retry or fail the site.
                                        Task.Run(() =>
                                        {
                                            using (var clientContextElevated = _sharepointContextFactory.GetAppOnlyClientContext(siteRepository.Url))
                                            {
                                                clientContextElevated.Site.EnablePublishingInfrastructure();
                                            }
                                        }).ContinueWith(t => _logger.Error($"Failed to activate feature SharePoint Server Publishing Infrastructure on Sitecollection '{siteRepository.Url}'", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
                                    }
                                    else
                                    {
                                        // Without publishing, the next status is stored now, but
                                        // installation waits for a later pass.
                                        siteRepository.Status = RepositoryStatus.InstallingSitecollection;
                                        siteRepository.StatusLastChanged = DateTimeOffset.Now;
                                        _uow.SaveChanges();
                                    }
                                    break;

                                case RepositoryStatus.ActivatingPublishing:
                                    // Polls the feature through the shared context. Once the
                                    // feature is on, the status moves to InstallingSitecollection
                                    // and installation runs on a later pass.
                                    if (clientContext.Site.IsPublishingInfrastructureEnabled())
                                    {
                                        _logger.Info($"Feature SharePoint Server Publishing Infrastructure now activated on Sitecollection '{siteRepository.Url}'");
                                        siteRepository.Status = RepositoryStatus.InstallingSitecollection;
                                        siteRepository.StatusLastChanged = DateTimeOffset.Now;
                                        _uow.SaveChanges();
                                    }
                                    else
                                    {
                                        var timeoutMins = 60;
                                        // The five-hour limit is checked before the 60-minute
                                        // retry, so a site past it is failed rather than retried.
                                        // The continue moves on to the next site.
                                        if (ShouldResetSiteBecauseOfTimeout(siteHistoryCreating, SiteIntallationTimeoutHours))
                                        {
                                            HandleError(siteRepository, site, new Exception($"Activation never completed. Creation started for more than {SiteIntallationTimeoutHours} hours ago. Please try again."), requestedByPrincipal, siteRepository.RepositoryConfig.LCID);
                                            continue;
                                        }
                                        // Example: status set 61 minutes ago and creation 2 hours
                                        // ago triggers a retry. The status resets to
                                        // CreatingSiteCollection and the goto runs that case in
                                        // this same pass to start activation again.
                                        if ((DateTimeOffset.Now - siteRepository.StatusLastChanged).TotalMinutes > timeoutMins)
                                        {
                                            _logger.Info($"Retrying to activate feature SharePoint Server Publishing Infrastructure on Sitecollection '{siteRepository.Url}' after {timeoutMins} mins timeout.");

                                            siteRepository.Status = RepositoryStatus.CreatingSiteCollection;
                                            siteRepository.StatusLastChanged = DateTimeOffset.Now;
                                            _uow.SaveChanges();
                                            goto case RepositoryStatus.CreatingSiteCollection;
                                        }
                                    }
                                    break;

                                case RepositoryStatus.InstallingSitecollection:
                                    try
                                    {
                                        _logger.Info($"Installing Meldevia on Sitecollection '{siteRepository.Url}'");
                                        // CreatingSite is stored before the blocking install, so a
                                        // pass that ends during installation leaves the repository
                                        // marked as installing instead of ready for another
                                        // install.
                                        siteRepository.Status = RepositoryStatus.CreatingSite;
                                        siteRepository.StatusLastChanged = DateTimeOffset.Now;
                                        _uow.SaveChanges();
                                        // The install is queued for the site URL and then
                                        // processed synchronously. A result flagged with problems
                                        // is turned into an exception so that it reaches
                                        // HandleError through the outer catch.
                                        _sitecollectionUpgradeManager.EnqueueInstall(clientContext.Url);
                                        var task = _sitecollectionUpgradeManager.ProcessTaskQueueBlocking(clientContext.Url);
                                        if (task.SiteCollectionHadProblems)
                                        {
                                            throw new Exception(task.Message);
                                        }
                                        _logger.Info($"Meldevia installed on Sitecollection '{siteRepository.Url}'");
                                        _uow.SaveChanges();

                                        // External sharing is applied only while the feature
                                        // toggle is off and the configuration has a sharing value.
                                        // With no value, the loop breaks after its first pass.
                                        if (!_featureToggleManager.IsActive("DoNotSetExternalSharingWhenCreatingWorkspaceSitecollection"))
                                        {
                                            // Failures wait 10, 20, 30, 40 and 50 seconds, 150 in
                                            // total, and the sixth failure is rethrown. At most
                                            // six attempts are made, all blocking this thread.
                                            var i = 1;
                                            while (true)
                                            {
                                                try
                                                {
                                                    if (siteRepository.RepositoryConfig.ExternalSharing.HasValue)
                                                    {
                                                        _logger.Info($"Setting external sharing on Sitecollection '{siteRepository.Url}'");
                                                        _uow.SaveChanges();
                                                        _siteRepositoryManager.SetExternalShareingOnSiteRepository(siteRepository);
                                                        _logger.Info($"External sharing set on Sitecollection '{siteRepository.Url}'");
                                                        _uow.SaveChanges();
                                                    }
                                                    break;
                                                }
                                                catch (Exception ex)
                                                {
                                                    if (i > 5)
                                                    {
                                                        throw;
                                                    }
                                                    _logger.Warn($"Error Setting external sharing Sitecollection '{siteRepository.Url}'. Retry in {(i * 10)} seconds. Error: " + ex.Message);
                                                    Thread.Sleep((i * 10) * 1000);
                                                    i++;
                                                }
                                            }
                                        }
                                    }
                                    catch (System.Net.WebException wex)
                                    {
                                        // Only a timeout is tolerated, including one rethrown from
                                        // the sharing retries. The repository stays at
                                        // CreatingSite and the site is skipped for this pass. Any
                                        // other web error is rethrown to the outer catch.
                                        if (wex != null && wex.Status == System.Net.WebExceptionStatus.Timeout)
                                        {
                                            _logger.Error($"Timeout exception when installing Meldevia on Sitecollection '{siteRepository.Url}'. Waiting for retry to kick in or to cleanup.", wex);
                                            _uow.SaveChanges();
                                            continue;
                                        }
                                        throw;
                                    }

                                    // The root web must be loaded and the query executed before
                                    // its Id can be read for the web site record.
                                    clientContext.Load(clientContext.Site.RootWeb);
                                    clientContext.ExecuteQueryRetry();

                                    // Reuses the first web site record whose URL matches, ignoring
                                    // case, or adds a new one. Repeated installs therefore update
                                    // a record instead of adding another.
                                    var siteRepositoryWebSite = _uow.GetRepository<SiteRepositoryWebSite>().Query().FirstOrDefault(x => x.Url.ToLower() == siteRepository.Url.ToLower());
                                    if (siteRepositoryWebSite == null)
                                    {
                                        siteRepositoryWebSite = new SiteRepositoryWebSite();
                                        _uow.GetRepository<SiteRepositoryWebSite>().Add(siteRepositoryWebSite);
                                    }
                                    siteRepositoryWebSite.Repository = siteRepository;
                                    siteRepositoryWebSite.SharePointWebId = clientContext.Site.RootWeb.Id;
                                    siteRepositoryWebSite.Url = siteRepository.Url;
                                    siteRepositoryWebSite.LastChecked = DateTime.Now;
                                    _logger.Info("Repository in db updated");
                                    _uow.SaveChanges();

                                    _logger.Info($"Creating role definitions on Sitecollection '{siteRepository.Url}'");
                                    _uow.SaveChanges();
                                    // The saves above run before this sync, which receives only
                                    // the repository id.
                                    _siteRepositoryManager.SyncRoleDefinitionsFromRepositoryToSharePoint(siteRepository.Id);

                                    _logger.Info($"Role definitions created on Sitecollection '{siteRepository.Url}'");
                                    _uow.SaveChanges();
                                    _logger.Info($"Updating repository in db with new status '{RepositoryStatus.Installed}'");
                                    // Installed is set last, so a failure in any earlier step
                                    // leaves an in-progress status and goes through HandleError.
                                    siteRepository.Status = RepositoryStatus.Installed;
                                    siteRepository.StatusLastChanged = DateTimeOffset.Now;
                                    _uow.SaveChanges();
                                    break;

                                case RepositoryStatus.CreatingSite:
                                    // For a repository left at CreatingSite, the five-hour check
                                    // applies first. After 60 minutes without a status change, the
                                    // status goes back to InstallingSitecollection and the install
                                    // case runs again in this pass.
                                    var timeoutMinutes = 60;
                                    if (ShouldResetSiteBecauseOfTimeout(siteHistoryCreating, SiteIntallationTimeoutHours))
                                    {
                                        HandleError(siteRepository, site, new Exception($"Installation never completed. Creation started for more than {SiteIntallationTimeoutHours} hours ago. Please try again."), requestedByPrincipal, siteRepository.RepositoryConfig.LCID);
                                        continue;
                                    }
                                    if ((DateTimeOffset.Now - siteRepository.StatusLastChanged).TotalMinutes > timeoutMinutes)
                                    {
                                        _logger.Info($"Retrying to install Meldevia on Repository '{siteRepository.Url}' after {timeoutMinutes} mins timeout.");

                                        siteRepository.Status = RepositoryStatus.InstallingSitecollection;
                                        siteRepository.StatusLastChanged = DateTimeOffset.Now;
                                        _uow.SaveChanges();

                                        goto case RepositoryStatus.InstallingSitecollection;
                                    }
                                    break;

                                // Statuses without a case, such as ActivatingFeature, which the
                                // query above still matches, are only logged and left unchanged.
                                default:
                                    _logger.Info($"Unknown status '{siteRepository.Status}' for Sitecollection '{siteRepository.Url}'");
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Fails the site using the repository's configured language.
                            // Exceptions thrown by HandleError itself are not caught here.
                            HandleError(siteRepository, site, ex, requestedByPrincipal, siteRepository.RepositoryConfig.LCID);
                        }
                    }
                }
                else
                {
                    // Siterepo not created so far
                    var timeoutHours = 2;
                    // Example: a site with no matching in-progress repository whose status last
                    // changed 3 hours ago exceeds the 2-hour limit and is set to Error with its
                    // URL cleared. At 1 hour it is left waiting.
                    if ((DateTimeOffset.Now - site.StatusLastChanged).TotalHours > timeoutHours)
                    {
                        string message = "SharePoint Sitecollection creation timed out.";
                        _logger.Info(message);
                        site.Url = string.Empty;
                        site.SetStatus(SiteStatus.Error, requestedByPrincipal, message);
                        _buow.SaveChanges();

                        // Email about the failed creation
                        _emailSender.SendCreationFailed(site, GetPrincipalDto(requestedByPrincipal.PrincipalId), "SharePoint Sitecollection creation timed out. Please retry the site creation.", Convert.ToUInt32(siteRepository?.RepositoryConfig?.LCID ?? 1033));
                        _buow.SaveChanges();
                    }
                    else
                    {
                        _logger.Info($"No actions for site 'name:{site.Name}, id:{site.Id}, url:{site.Url}'. Waiting for sitecollection creation.");
                    }

                    _uow.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Compares the hours elapsed since the history entry's Created time with the limit. With a
        /// limit of 5, an entry created 5.5 hours ago returns true and one created 4 hours ago
        /// returns false.
        /// </summary>
        private static bool ShouldResetSiteBecauseOfTimeout(BA_SiteHistory siteHistory, int timeoutHours)
        {
            return (DateTimeOffset.Now - siteHistory.Created).TotalHours > timeoutHours;
        }

        /// <summary>
        /// Shared failure path. It logs, tries to delete the SharePoint web at the repository URL,
        /// clears the site URL, sets the site to Error with the exception message and emails the
        /// requester. A failed delete is only logged, so the site is still marked failed. The
        /// repository status is not changed here.
        /// </summary>
        private void HandleError(SiteRepository siteRepository, BA_Site site, Exception ex, BA_Principal requestedByPrincipal, int lcid)
        {
            _logger.Error("Failed to install site collection '" + siteRepository.Url + "'", ex);
            _uow.SaveChanges();
            try
            {
                _siteRepositoryManager.DeleteWeb(siteRepository.Url);
            }
            catch (Exception ex2)
            {
                _logger.Error("Failed to delete web '" + siteRepository.Url + "'", ex2);
            }
            site.Url = string.Empty;
            site.SetStatus(SiteStatus.Error, requestedByPrincipal, "Failed to install site collection '" + siteRepository.Url + "': " + ex.Message);
            _buow.SaveChanges();

            // Email about the failed creation
            _emailSender.SendCreationFailed(site, GetPrincipalDto(requestedByPrincipal.PrincipalId), ex, Convert.ToUInt32(lcid));
            _buow.SaveChanges();
        }

        /// <summary>
        /// Maps the requester's principal row to a PrincipalDto for the failure email. A missing
        /// principal throws, which also stops that email from being sent.
        /// </summary>
        private PrincipalDto GetPrincipalDto(int principalId)
        {
            var principal = _uow.GetRepository<Principal>().Query().FirstOrDefault(x => x.PrincipalID == principalId);
            if (principal == null)
            {
                throw new Exception($"Was not able to find principal with id '{principalId}' in Meldevia principal table");
            }
            return new PrincipalDto()
            {
                DisplayName = principal.DisplayName,
                LoginName = principal.LoginName,
                PrincipalID = principal.PrincipalID,
                GroupId = principal.GroupId,
                Email = principal.Email,
                Type = principal.Type,
            };
        }
    }
}
