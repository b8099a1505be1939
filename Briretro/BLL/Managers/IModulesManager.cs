/*
 * Lists the internal modules and the custom modules that are kept in file storage.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IModulesManager
    {
        IEnumerable<ModuleInfo> GetInternalModulesFromFileStorage();
        IEnumerable<ModuleInfo> GetCustomModulesFromFileStorage();
    }
}
