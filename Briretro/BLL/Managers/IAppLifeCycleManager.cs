/*
 * Installs the app on a site collection URL, with script loader variables and a task id.
 */
using System.Collections.Generic;

namespace Briretro.BLL.Managers
{
    public interface IAppLifeCycleManager
    {
        void InstallApp(string url, Dictionary<string, object> scriptloaderVariables, int taskID);
    }
}
