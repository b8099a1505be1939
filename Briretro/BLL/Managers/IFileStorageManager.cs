/*
 * Reads, writes and deletes files by path and lists a folder's file paths.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IFileStorageManager
    {
        /// <summary>
        /// FileStorageManager returns null when no file exists at the path.
        /// </summary>
        StorageFile GetFile(string path);
        void SaveFile(string path, byte[] content);
        void DeleteFile(string path);
        IEnumerable<string> GetFilePaths(string folder);
    }
}
