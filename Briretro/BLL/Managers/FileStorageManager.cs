using System.Collections.Generic;
using System.IO;
using System.Linq;
using Briretro.BLL.Objects;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// Files in the Azure Blob storage of the app setting "StorageConnectionString", in the container "meldevia"
    /// (made when first used, its files readable by clients at the app setting "BlobUrl").
    /// </summary>
    public class FileStorageManager : IFileStorageManager
    {
        public const string ContainerName = "meldevia";
        private readonly IAppSettingsManager _appSettingsManager;

        public FileStorageManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public StorageFile GetFile(string path)
        {
            var blob = GetContainer().GetBlockBlobReference(path);
            // No blob at the path gives null; otherwise the whole blob is read into memory.
            if (!blob.Exists())
            {
                return null;
            }
            using (var stream = new MemoryStream())
            {
                blob.DownloadToStream(stream);
                return new StorageFile { Content = stream.ToArray() };
            }
        }

        public void SaveFile(string path, byte[] content)
        {
            // Overwrites any blob already at the path.
            GetContainer().GetBlockBlobReference(path).UploadFromByteArray(content, 0, content.Length);
        }

        public void DeleteFile(string path)
        {
            // Deleting a path with no blob is not an error.
            GetContainer().GetBlockBlobReference(path).DeleteIfExists();
        }

        /// <summary>The paths of the files in a folder and its sub-folders.</summary>
        public IEnumerable<string> GetFilePaths(string folder)
        {
            // One trailing slash is forced, so "a" and "a/" both list "a/..." but not "ab/...".
            // The flat listing covers every sub-folder, and names keep the folder prefix.
            return GetContainer().ListBlobs(folder.TrimEnd('/') + "/", true).OfType<CloudBlockBlob>().Select(x => x.Name).ToList();
        }

        private CloudBlobContainer GetContainer()
        {
            var container = CloudStorageAccount.Parse(_appSettingsManager.GetAppSetting("StorageConnectionString")).CreateCloudBlobClient().GetContainerReference(ContainerName);
            // Every call re-parses the connection string and ensures the container. Blob access
            // lets anyone read a blob by its URL but not list the container.
            container.CreateIfNotExists(BlobContainerPublicAccessType.Blob);
            return container;
        }
    }
}
