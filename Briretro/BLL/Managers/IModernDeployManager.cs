/*
 * Deploys the modern app packages and saves the tenant properties.
 */
using System.Collections.Generic;
using PnP.Framework.ALM;

namespace Briretro.BLL.Managers
{
    public interface IModernDeployManager
    {
        /// <summary>
        /// Returns PnP Framework ALM metadata of the deployed apps.
        /// </summary>
        List<AppMetadata> DeployModernPackages(bool overwrite, bool deleteFirst);
        bool SaveTenantProperties();
    }
}
