using System;
using System.Threading.Tasks;

namespace Briretro.BLL.Health.Base
{
    /// <summary>
    /// A check succeeds when RunCheckAsync returns its message, and fails with the message of the exception it throws.
    /// </summary>
    public abstract class HealthCheckProviderBase : IHealthCheckProvider
    {
        protected abstract string Name { get; }
        protected abstract int SortOrder { get; }
        protected abstract Task<string> RunCheckAsync();

        /// <summary>
        /// Never throws for a failing check: the exception becomes a result with Success false and
        /// its message.
        /// </summary>
        public async Task<HealthCheckItemResult> GetHealthCheckAsync()
        {
            var result = new HealthCheckItemResult { Name = Name, SortOrder = SortOrder };
            try
            {
                result.Message = await RunCheckAsync();
                result.Success = true;
            }
            catch (Exception e)
            {
                // GetBaseException unwraps inner exceptions, so the root cause's message is
                // reported; Success stays false.
                result.Message = e.GetBaseException().Message;
            }
            return result;
        }
    }
}
