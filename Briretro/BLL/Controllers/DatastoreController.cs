/*
 * Provides one admin endpoint that creates a datastore for a URL. Creation properties come from
 * IDatastoreConfiguration, the datastore is created through IDatastore, and the URL with its owner
 * is then recorded back in the configuration.
 */
using System.Web;
using System.Web.Http;
using Briretro.BLL.Datastore;
using Briretro.BLL.Attributes;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Controllers
{
    [RoutePrefix("api/meldevia/365/datastore")]
    public class DatastoreController : ApiController
    {
        private readonly IDatastore _dataStore;
        private readonly IDatastoreConfiguration _datastoreConfig;

        public DatastoreController(IDatastore dataStore, IDatastoreConfiguration datastoreConfig)
        {
            _dataStore = dataStore;
            _datastoreConfig = datastoreConfig;
        }

        [HttpPost, Route("create"), MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin, MeldeviaRole.Admin_Sitecollections_Admin)]
        public void Create(string url = "", string ownerLogin = "")
        {
            var creationProperties = _datastoreConfig.GetCreationProperties(url);

            // An empty or missing ownerLogin keeps the owner supplied by the configuration; any
            // other value replaces it, and that owner is the one saved below.
            if (!string.IsNullOrEmpty(ownerLogin))
            {
                creationProperties.Owner = ownerLogin;
            }

            _dataStore.Create(creationProperties);

            // Runs only after Create returns, so a creation that throws leaves the URL unsaved.
            _datastoreConfig.SaveNewUrl(url, creationProperties.Owner);
        }
    }
}
