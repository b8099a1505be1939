/*
 * Result of a health run: the machine, the time taken and one item per check, each with its name,
 * success flag, message and sort order.
 */
using System.Collections.Generic;

namespace Briretro.BLL.Health.Base
{
    public class HealthCheckResult
    {
        public string MachineName { get; set; }
        public double TimeTakenInSeconds { get; set; }
        public List<HealthCheckItemResult> HealthChecks { get; } = new List<HealthCheckItemResult>();
    }

    public class HealthCheckItemResult
    {
        public string Name { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
        public int SortOrder { get; set; }
    }
}
