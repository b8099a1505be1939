/*
 * Health check on the drive that holds the application folder: it fails, by throwing, when less
 * than 1 GiB is free there.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Briretro.BLL.Health.Base;

namespace Briretro.BLL.Health.Checks
{
    public class DiskSpaceHealthCheckProvider : HealthCheckProviderBase
    {
        /// <summary>
        /// 1024³ bytes, computed in long.
        /// </summary>
        private const long MinimumFreeBytes = 1024L * 1024 * 1024;

        protected override string Name => "Disk space";
        protected override int SortOrder => 3;

        protected override Task<string> RunCheckAsync()
        {
            var drive = new DriveInfo(Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory));
            // Sizes are whole MB by integer division, e.g. 1,610,612,736 bytes give 1536 MB.
            var message = $"{drive.AvailableFreeSpace / (1024 * 1024)} MB free of {drive.TotalSize / (1024 * 1024)} MB on {drive.Name}";
            if (drive.AvailableFreeSpace < MinimumFreeBytes)
            {
                throw new IOException("Less than 1 GB free: " + message);
            }
            return Task.FromResult(message);
        }
    }
}
