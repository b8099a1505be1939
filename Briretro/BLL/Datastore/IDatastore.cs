/*
 * Disposable SharePoint datastore: gives a client context and creates a site from creation
 * properties.
 */
using System;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Datastore
{
    public interface IDatastore : IDisposable
    {
        ClientContext GetContext();
        void Create(SiteCreationProperties siteCreationProperties);
    }
}
