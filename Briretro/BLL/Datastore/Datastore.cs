/*
 * IDatastore for the data site collection. GetContext lazily opens and caches one app-only client
 * context on the saved URL, which Dispose releases. Create provisions a site collection through
 * the tenant admin context and announces it with webhooks before and after. Webhook and
 * provisioning failures in Create are reported only as logged warnings.
 */
using System;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using System.Threading;
using Briretro.BLL.Context;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Factories;
using Briretro.BLL.Managers;
using Briretro.DAL.UnitOfWork;
using Briretro.DAL.EF.DAL;
using Briretro.BLL.Events;
using Briretro.BLL.WebHooks.Events;

namespace Briretro.BLL.Datastore
{
    public class Datastore : IDatastore
    {
        private ISharepointContextFactory _sharepointContextFactory;
        private ILogger _logger;
        private ClientContext _context;
        private IDatastoreConfiguration _datastoreConfiguration;
        private IWebHooksInvoker _webHooks;

        public Datastore(IDatastoreConfiguration datastoreConfiguration, ISharepointContextFactory sharepointContextFactory, ILogger logger, IWebHooksInvoker webHooks)
        {
            _datastoreConfiguration = datastoreConfiguration;
            _sharepointContextFactory = sharepointContextFactory;
            _logger = logger;
            _webHooks = webHooks;
        }

        public void Dispose()
        {
            _context?.Dispose();
        }

        /// <summary>
        /// The saved URL is read on the first call only; later calls return the same context even
        /// if the saved URL changes.
        /// </summary>
        public ClientContext GetContext()
        {
            if (_context == null)
            {
                _context = _sharepointContextFactory.GetAppOnlyClientContext(_datastoreConfiguration.GetSavedUrl());
            }

            return _context;
        }

        public void Create(SiteCreationProperties siteCreationProperties)
        {
            // A failing creating-webhook is logged and does not stop creation.
            try
            {
                _webHooks.Invoke(new DatastoreCreatingEvent() { Url = siteCreationProperties.Url });
            }
            catch (Exception ex)
            {
                _logger.Warn($"Invoking DatastoreCreatingEvent webhook failed: {ex.Message}");
            }

            try
            {
                using (var ctx = _sharepointContextFactory.GetAppOnlyAdminClientContext())
                {

                    // When the site already exists, provisioning is skipped but the created event
                    // is still fired.
                    if (!SiteCollectionAlreadyExists(siteCreationProperties.Url))
                    {
                        var tenant = new Tenant(ctx);
                        ctx.Load(tenant, t => t.RootSiteUrl);
                        ctx.ExecuteQueryRetry();

                        var operation = tenant.CreateSite(siteCreationProperties);
                        ctx.Load(operation);
                        ctx.ExecuteQueryRetry();

                        // Polls every two seconds with no attempt limit. The loop ends on
                        // completion, or when the operation reports a timeout, in which case the
                        // method returns without firing the created event.
                        while (operation.IsComplete == false)
                        {
                            System.Threading.Thread.Sleep(2000);
                            operation.RefreshLoad();
                            ctx.ExecuteQueryRetry();

                            _logger.Info("Meldevia DataSite creation status: " + (operation.IsComplete ? "complete" : "waiting"));
                            if (operation.HasTimedout)
                            {
                                _logger.Warn("Meldevia DataSite creation timedout");
                                return;
                            }
                        }
                    }

                    // The result of InvokeAsync is neither awaited nor stored.
                    _webHooks.InvokeAsync(new DatastoreCreatedEvent() { Url = siteCreationProperties.Url });
                }
            }
            catch (Exception ex)
            {
                // Errors from the admin context, tenant calls or polling are swallowed after
                // logging, so callers cannot tell from Create whether a site now exists.
                _logger.Warn("Error attempting to create datastore: " + ex.Message);
            }
        }

        /// <summary>
        /// Any failure to open or query the URL, whatever its cause, counts as the site not
        /// existing.
        /// </summary>
        private bool SiteCollectionAlreadyExists(string url)
        {
            bool output = false;
            try
            {
                using (var ctx = _sharepointContextFactory.GetAppOnlyClientContext(url))
                {
                    ctx.ExecuteQueryRetry();
                    output = true;
                }
            }
            catch
            {
                // No operation.
            }
            return output;
        }
    }
}
