// Stand-in for SharePoint Online (CSOM), kept in memory: loads the tenant from its JSON file when first needed,
// reloads it when the file changed on disk, saves it after a request changed something. One process-wide lock.
using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Stubs.SharePoint
{
    internal static class SharePointStore
    {
        public const string StateFileSetting = "SharePointStateFile";

        /// <summary>Held while a request reads or changes the state.</summary>
        internal static readonly object Lock = new object();

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.Indented
        };

        private static SharePointState _state;
        private static string _path;
        private static DateTime _stamp;
        private static long _length = -1;

        /// <summary>The current state, (re)loaded from the file when needed. Call while holding Lock.</summary>
        internal static SharePointState Open()
        {
            string path = StatePath();
            FileInfo file = new FileInfo(path);
            long length = file.Exists ? file.Length : -1;
            DateTime stamp = file.Exists ? file.LastWriteTimeUtc : DateTime.MinValue;
            if (_state != null && path == _path && length == _length && stamp == _stamp)
            {
                return _state;
            }
            SharePointState state = file.Exists
                ? JsonConvert.DeserializeObject<SharePointState>(File.ReadAllText(path), Settings) ?? new SharePointState()
                : new SharePointState();
            bool filled = state.Normalize();
            state.Changed = filled && file.Exists;
            _state = state;
            _path = path;
            _length = length;
            _stamp = stamp;
            return state;
        }

        /// <summary>Writes the state to its file when a request changed it. Call while holding Lock.</summary>
        internal static void SaveIfChanged()
        {
            if (_state == null || !_state.Changed)
            {
                return;
            }
            string directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            string temp = _path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(_state, Settings));
            if (File.Exists(_path))
            {
                File.Replace(temp, _path, null);
            }
            else
            {
                File.Move(temp, _path);
            }
            _state.Changed = false;
            FileInfo file = new FileInfo(_path);
            _length = file.Length;
            _stamp = file.LastWriteTimeUtc;
        }

        /// <summary>
        /// The file named by the app setting SharePointStateFile (default SharePoint.json); a relative path is taken from
        /// the AppDomain's "DataDirectory" when set, else from the application's base folder.
        /// </summary>
        private static string StatePath()
        {
            string setting = ConfigurationManager.AppSettings[StateFileSetting];
            if (string.IsNullOrWhiteSpace(setting))
            {
                setting = "SharePoint.json";
            }
            if (Path.IsPathRooted(setting))
            {
                return Path.GetFullPath(setting);
            }
            string baseFolder = AppDomain.CurrentDomain.GetData("DataDirectory") as string;
            if (string.IsNullOrEmpty(baseFolder))
            {
                baseFolder = AppDomain.CurrentDomain.BaseDirectory;
            }
            return Path.GetFullPath(Path.Combine(baseFolder, setting));
        }
    }
}
