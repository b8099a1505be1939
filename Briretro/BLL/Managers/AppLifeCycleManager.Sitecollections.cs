using System;
using System.Linq;
using Microsoft.SharePoint.Client;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Managers
{
    public partial class AppLifeCycleManager
    {
        /// <summary>
        /// Registers the site collection in Version_Sitecollections (the sites Meldevia is installed on) when it is not there yet.
        /// </summary>
        private void StoreSiteCollectionUrl(ClientContext clientContext, Version meldeviaVersion)
        {
            using (var dal = new MeldeviaContainer())
            {
                // Reinstalling on a registered site adds no row; InstallApp then updates Status
                // and Message on the existing one.
                if (!dal.Version_Sitecollections.Any(s => s.Url == clientContext.Url))
                {
                    dal.Version_Sitecollections.Add(new Version_Sitecollections { Url = clientContext.Url, Status = "new", Message = "" });
                    dal.SaveChanges();
                }
            }
            _logger.Info($"Meldevia {meldeviaVersion} stored on {clientContext.Url}");
        }
    }
}
