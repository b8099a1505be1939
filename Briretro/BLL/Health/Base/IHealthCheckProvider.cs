/*
 * A single asynchronous check that yields one named, sortable result.
 */
using System.Threading.Tasks;

namespace Briretro.BLL.Health.Base
{
    public interface IHealthCheckProvider
    {
        Task<HealthCheckItemResult> GetHealthCheckAsync();
    }
}
