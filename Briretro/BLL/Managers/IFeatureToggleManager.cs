/*
 * Says whether a named feature is switched on or off.
 */
namespace Briretro.BLL.Managers
{
    public interface IFeatureToggleManager
    {
        bool IsActive(string featureName);
        bool IsInactive(string featureName);
    }
}
