/*
 * Reports service health by running four check providers (database, blob storage, disk space and
 * App_Data write) at the same time. It returns their combined results with the machine name and
 * the total elapsed time. Results are sorted by each item's SortOrder before they are returned,
 * and any exception from a check turns the whole response into a 500 carrying that exception. The
 * GET route carries DisableValidateTokenCheck and DisableLicenseCheck.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Briretro.BLL.Attributes;
using Briretro.BLL.Health.Base;
using Briretro.BLL.Health.Checks;

namespace Briretro.BLL.Controllers
{
    [RoutePrefix("api/meldevia/365/health")]
    public class HealthController : ApiController
    {
        private readonly DatabaseHealthCheckProvider _databaseHealthCheckProvider;
        private readonly BlobStorageHealthCheckProvider _blobStorageHealthCheckProvider;
        private readonly DiskSpaceHealthCheckProvider _diskSpaceHealthCheckProvider;
        private readonly AppDataWriteHealthCheckProvider _appDataWriteHealthCheckProvider;

        public HealthController(DatabaseHealthCheckProvider databaseHealthCheckProvider, BlobStorageHealthCheckProvider blobStorageHealthCheckProvider, DiskSpaceHealthCheckProvider diskSpaceHealthCheckProvider, AppDataWriteHealthCheckProvider appDataWriteHealthCheckProvider)
        {
            _databaseHealthCheckProvider = databaseHealthCheckProvider;
            _blobStorageHealthCheckProvider = blobStorageHealthCheckProvider;
            _diskSpaceHealthCheckProvider = diskSpaceHealthCheckProvider;
            _appDataWriteHealthCheckProvider = appDataWriteHealthCheckProvider;
        }

        [HttpGet, Route, DisableValidateTokenCheck, DisableLicenseCheck]
        public async Task<IHttpActionResult> GetHealthInfo()
        {
            try
            {
                var result = new HealthCheckResult() { MachineName = Environment.MachineName };
                var stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Start();
                List<HealthCheckItemResult> items = new List<HealthCheckItemResult>();
                // The Select starts each provider's GetHealthCheckAsync, and WhenAll awaits them
                // together, so the elapsed time reflects the slowest check rather than the sum.
                // Each result is appended as its task finishes.
                await Task.WhenAll(
                               new List<IHealthCheckProvider> {
                                    _databaseHealthCheckProvider,
                                    _blobStorageHealthCheckProvider,
                                    _diskSpaceHealthCheckProvider,
                                    _appDataWriteHealthCheckProvider
                    }.Select(
                    async x => items.Add(await x.GetHealthCheckAsync())
                )
            );
                stopwatch.Stop();
                result.TimeTakenInSeconds = stopwatch.Elapsed.TotalSeconds;
                // Completion order can vary between calls, so sorting by SortOrder gives the
                // client a stable sequence.
                result.HealthChecks.AddRange(items.OrderBy(x => x.SortOrder));
                return Ok(result);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
        }
    }
}
