/*
 * Reads the lists of client-side modules from two JSON files in file storage and turns each into
 * ModuleInfo objects. Both public methods go through Read, which differs only in the path it is
 * given.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Briretro.BLL.Objects;
using Newtonsoft.Json;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// The client-side modules listed in file storage: Modules/internalmodules.json (Meldevia's own) and
    /// Modules/custommodules.json (the customer's), each a JSON array of { "Title": ..., "Scripts": [ ... ] }.
    /// </summary>
    public class ModulesManager : IModulesManager
    {
        private readonly IFileStorageManager _fileStorageManager;

        public ModulesManager(IFileStorageManager fileStorageManager)
        {
            _fileStorageManager = fileStorageManager;
        }

        public IEnumerable<ModuleInfo> GetInternalModulesFromFileStorage()
        {
            return Read("Modules/internalmodules.json");
        }

        public IEnumerable<ModuleInfo> GetCustomModulesFromFileStorage()
        {
            return Read("Modules/custommodules.json");
        }

        private IEnumerable<ModuleInfo> Read(string path)
        {
            var file = _fileStorageManager.GetFile(path);
            // A file that is missing is treated as an empty list rather than as an error.
            if (file == null)
            {
                return Enumerable.Empty<ModuleInfo>();
            }
            // The bytes are decoded as UTF-8 and must hold a JSON array of ModuleInfo.
            return JsonConvert.DeserializeObject<List<ModuleInfo>>(Encoding.UTF8.GetString(file.Content));
        }
    }
}
