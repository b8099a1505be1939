/*
 * Makes sure a data site URL is saved in configuration. When none is saved, it probes candidate
 * site URLs under the tenant, and at the first one that cannot be opened it creates the site
 * through IDatastore and saves that URL with the new owner.
 */
using System;
using Microsoft.SharePoint.Client;
using Briretro.BLL.Factories;
using Briretro.BLL.Managers;

namespace Briretro.BLL.Datastore
{
    public class CreateDefaultDatastore
    {
        private const string SiteName = "MeldeviaData";
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly IDatastoreConfiguration _datastoreConfiguration;
        private readonly IDatastore _datastore;
        private readonly IAppSettingsManager _appSettingsManager;

        public CreateDefaultDatastore(
            IDatastore datastore,
            IDatastoreConfiguration datastoreConfiguration,
            ISharepointContextFactory sharepointContextFactory,
            IAppSettingsManager appSettingsManager)
        {
            _datastore = datastore;
            _datastoreConfiguration = datastoreConfiguration;
            _sharepointContextFactory = sharepointContextFactory;
            _appSettingsManager = appSettingsManager;
        }

        /// <summary>
        /// Returns true when a URL was already saved or a site was just created, and false when
        /// every candidate answered.
        /// </summary>
        public bool CreateIfNotExists()
        {
            if (string.IsNullOrEmpty(_datastoreConfiguration.GetSavedUrl()))
            {
                var defaultStoreUrl = GetDefaultUrl();
                var url = defaultStoreUrl;

                // Probes the base URL, then base1 through base8, nine URLs in all. Each success
                // moves on to the next suffix, so a success in the fourth iteration sets url to
                // base4; base9 is assigned but never probed before the loop ends.
                for (int i = 1; i < 10; i++)
                {
                    try
                    {
                        using (var clientContext = _sharepointContextFactory.GetAppOnlyClientContext(url))
                        {
                            clientContext.ExecuteQueryRetry();
                        };

                        url = defaultStoreUrl + i.ToString();
                    }
                    catch (Exception)
                    {
                        var newProps = _datastoreConfiguration.GetCreationProperties(url);
                        _datastore.Create(newProps);
                        _datastoreConfiguration.SaveNewUrl(url, newProps.Owner);
                        return true;
                    }
                }
                return false;
            }

            return true;
        }

        private string GetDefaultUrl()
        {
            var tenantUrl = _appSettingsManager.GetAppSetting("TenantSiteUrl");
            if (tenantUrl == null)
            {
                throw new NullReferenceException($"AppSetting 'TenantSiteUrl' not set");
            }

            tenantUrl = tenantUrl.EndsWith("/") ? tenantUrl : tenantUrl + "/";

            return tenantUrl + "sites/" + SiteName;
        }
    }
}
