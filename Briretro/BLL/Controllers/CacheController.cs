using Briretro.BLL.Managers;

namespace Briretro.BLL.Controllers
{
    /// <summary>Clears cached values of the Meldevia cache.</summary>
    public class CacheController
    {
        private readonly ICacheManager _cacheManager;
        private readonly IRightsManager _rightsManager;
        private readonly IConfigurationManager _configurationManager;

        public CacheController(ICacheManager cacheManager, IRightsManager rightsManager, IConfigurationManager configurationManager)
        {
            _cacheManager = cacheManager;
            _rightsManager = rightsManager;
            _configurationManager = configurationManager;
        }

        /// <summary>Removes the values a module cached under keys that begin with its name.</summary>
        public void ClearModuleCache(string moduleName)
        {
            // The name is passed as given; how keys are matched is up to ICacheManager.RemoveAll.
            _cacheManager.RemoveAll(moduleName);
        }
    }
}
