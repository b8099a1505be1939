/*
 * Gives app settings by key and a few named ones; AppSettingsManager reads them from the
 * Web.config app settings.
 */
using System.Collections.Generic;

namespace Briretro.BLL.Managers
{
    public interface IAppSettingsManager
    {
        string AppUrl { get; }
        string BlobUrl { get; }
        string ClientId { get; }
        IEnumerable<string> AllowedFileSizes { get; }
        string GetAppSetting(string key);
        IDictionary<string, string> GetAllClientSideFeatureToggleAppSettings();
    }
}
