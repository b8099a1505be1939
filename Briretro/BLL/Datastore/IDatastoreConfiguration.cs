/*
 * Stores the datastore site's URL and owner, and builds creation properties for a URL.
 */
using Microsoft.Online.SharePoint.TenantAdministration;

namespace Briretro.BLL.Datastore
{
    public interface IDatastoreConfiguration
    {
        SiteCreationProperties GetCreationProperties(string url);
        string GetSavedUrl();
        void SaveNewUrl(string url, string owner);
    }
}
