using System;
using System.Collections.Generic;

namespace Briretro.BLL.Managers
{
    public interface IAppLifeCycleManager
    {
        void InstallApp(string url, Dictionary<string, object> scriptloaderVariables, int taskID);
        bool DisableApp(string url, bool removeSitecollectionRegistration = false);
        bool EnableApp(string url, Dictionary<string, object> variables, Version currentVersion = null);
        IEnumerable<string> GetClientSideFeatureToggles();
    }
}
