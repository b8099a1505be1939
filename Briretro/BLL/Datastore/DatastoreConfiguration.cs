/*
 * Supplies the data site settings. GetCreationProperties builds site creation properties for a URL
 * and fills the owner and time zone from the first stored site collection record. GetSavedUrl and
 * SaveNewUrl read and replace the DataStore url element in the configuration XML.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using Briretro.BLL.Factories;
using Briretro.BLL.Managers;
using Briretro.DAL.UnitOfWork;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Datastore
{
    public class DatastoreConfiguration : IDatastoreConfiguration
    {
        /// <summary>
        /// Used as the site title here; CreateDefaultDatastore uses the same text as the last URL
        /// segment.
        /// </summary>
        private const string SiteName = "MeldeviaData";
        private const string SiteTemplate = "STS#0";
        private const int StorageMaximumLevel = 1000;
        private const int TimeZoneId_RomanceStandardTime_plus_01_Copenhagen = 1320;
        private IConfigurationManager _configurationManager;
        private ISharepointContextFactory _sharepointContextFactory;
        private IUnitOfWork _uow;
        /// <summary>
        /// Defaults used when no Version_Sitecollections row exists; FetchOwnerAndTimeZone
        /// overwrites them, and the new values stay on the instance for later calls.
        /// </summary>
        private string _owner = "";
        private int _timeZoneId = TimeZoneId_RomanceStandardTime_plus_01_Copenhagen;

        public DatastoreConfiguration(IConfigurationManager configurationManager, ISharepointContextFactory sharepointContextFactory, IUnitOfWork uow)
        {
            _configurationManager = configurationManager;
            _sharepointContextFactory = sharepointContextFactory;
            _uow = uow;
        }

        public SiteCreationProperties GetCreationProperties(string url)
        {
            if (string.IsNullOrEmpty(url) || (!url.ToLower().StartsWith("http://") && !url.ToLower().StartsWith("https://")))
            {
                throw new ArgumentOutOfRangeException("url");
            }

            FetchOwnerAndTimeZone();

            return new SiteCreationProperties()
            {
                Title = SiteName,
                Template = SiteTemplate,
                StorageMaximumLevel = StorageMaximumLevel,
                UserCodeMaximumLevel = 0,
                Owner = _owner,
                TimeZoneId = _timeZoneId,
                Url = url
            };
        }

        private void FetchOwnerAndTimeZone()
        {
            // Only the first row is read; its site's root web time zone and owner login become the
            // new site's settings.
            var version_Siteollections = _uow.GetRepository<Version_Sitecollections>().Query().FirstOrDefault();
            if (version_Siteollections != null)
            {
                using (var clientContext = _sharepointContextFactory.GetAppOnlyClientContext(version_Siteollections.Url))
                {
                    clientContext.Load(clientContext.Site, site => site.RootWeb.RegionalSettings.TimeZone.Id, site => site.Owner.LoginName);
                    clientContext.ExecuteQueryRetry();
                    _timeZoneId = clientContext.Site.RootWeb.RegionalSettings.TimeZone.Id;
                    // The claims prefix is stripped so only the account part of the login remains,
                    // e.g. "i:0#.f|membership|user@x" becomes "user@x".
                    _owner = clientContext.Site.Owner.LoginName.Replace("i:0#.f|membership|", "");
                }
            }
        }

        /// <summary>
        /// Returns null when the url element is absent, and otherwise its text, which may be empty.
        /// </summary>
        public string GetSavedUrl()
        {
            string output = null;
            
            var element = _configurationManager.GetMeldeviaConfiguration().XPathSelectElement("/Config/Briretro/DataStore/url");
            if (element != null)
            {
                output = element.Value;
            }

            return output;
        }

        public void SaveNewUrl(string url, string owner)
        {
            var config = _configurationManager.GetMeldeviaConfiguration(false, true);
            var briretro = config.XPathSelectElement("/Config/Briretro");
            // An existing DataStore element is removed and rebuilt so only one remains, holding
            // the url and an owner marked serverOnly; when the Briretro element is missing,
            // nothing is changed or saved.
            if (briretro != null)
            {
                var dataStore = briretro.Element("DataStore");
                if (dataStore != null)
                {
                    dataStore.Remove();
                }
                briretro.Add(XElement.Parse("<DataStore>" 
                  + "<url>" + url + "</url>"
                  + "<owner serverOnly=\"true\">" + owner + "</owner>"
                  + "</DataStore>"));

                _configurationManager.SaveMeldeviaConfiguration(config);
            }

        }
    }
}
