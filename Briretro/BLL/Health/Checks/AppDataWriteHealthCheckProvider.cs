/*
 * Health check that proves the data folder is writable by writing and then deleting a uniquely
 * named temp file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web.Hosting;
using Briretro.BLL.Health.Base;

namespace Briretro.BLL.Health.Checks
{
    public class AppDataWriteHealthCheckProvider : HealthCheckProviderBase
    {
        protected override string Name => "App_Data write";
        protected override int SortOrder => 4;

        protected override Task<string> RunCheckAsync()
        {
            // Uses the DataDirectory set on the app domain, else maps ~/App_Data, which needs a
            // hosted web application.
            var folder = AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? HostingEnvironment.MapPath("~/App_Data");
            // A GUID in the name keeps concurrent runs from colliding.
            var file = Path.Combine(folder, "health-" + Guid.NewGuid() + ".tmp");
            File.WriteAllText(file, DateTime.UtcNow.ToString("o"));
            File.Delete(file);
            return Task.FromResult("Wrote and deleted a file in " + folder);
        }
    }
}
