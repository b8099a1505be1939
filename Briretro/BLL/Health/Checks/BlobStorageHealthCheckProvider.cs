/*
 * Health check that parses the StorageConnectionString setting and lists blob containers to prove
 * the account is reachable; a bad setting or a failed call throws, and the base class reports that
 * as a failure.
 */
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Health.Base;
using Briretro.BLL.Managers;
using Microsoft.WindowsAzure.Storage;

namespace Briretro.BLL.Health.Checks
{
    public class BlobStorageHealthCheckProvider : HealthCheckProviderBase
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public BlobStorageHealthCheckProvider(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        protected override string Name => "Blob storage";
        protected override int SortOrder => 2;

        protected override async Task<string> RunCheckAsync()
        {
            var client = CloudStorageAccount.Parse(_appSettingsManager.GetAppSetting("StorageConnectionString")).CreateCloudBlobClient();
            // Only the first segment is fetched, so the count can be lower than the total when
            // there are more containers.
            var containers = await client.ListContainersSegmentedAsync(null);
            return $"Connected to {client.BaseUri}: {containers.Results.Count()} containers";
        }
    }
}
