/*
 * Turns features on and off through app settings. A feature counts as active only when the setting
 * "FeatureToggle:" plus its name holds "true"; IsInactive is its negation.
 */
namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Feature toggles are app settings named "FeatureToggle:{name}" with the value "true".
    /// </summary>
    public class FeatureToggleManager : IFeatureToggleManager
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public FeatureToggleManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public bool IsActive(string featureName)
        {
            // Compared case-insensitively, so "True" is active; e.g. IsActive("News") reads
            // "FeatureToggle:News", and a missing setting gives null, which is inactive.
            return string.Equals(_appSettingsManager.GetAppSetting("FeatureToggle:" + featureName), "true", System.StringComparison.OrdinalIgnoreCase);
        }

        public bool IsInactive(string featureName)
        {
            return !IsActive(featureName);
        }
    }
}
