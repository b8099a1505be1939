/*
 * Adds or updates, gets and removes a Setting by key.
 */
namespace Briretro.BLL.Managers
{
    public interface ISqlSettingsManager
    {
        void AddOrUpdateSettings(string key, string value);
        Setting GetSettings(string key);
        void RemoveSettings(string key);
    }
}
