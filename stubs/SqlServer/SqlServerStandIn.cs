// Stand-in for SQL Server on SQLite: registers System.Data.SQLite with EF6 and the T-SQL translator.
using System.Data.Entity;
using System.Data.Entity.Infrastructure.Interception;

namespace Stubs.SqlServer
{
    public static class SqlServerStandIn
    {
        private static readonly object _lock = new object();
        private static bool _registered;

        /// <summary>
        /// Call once at start, before the first DbContext is used.
        /// </summary>
        public static void Register()
        {
            lock (_lock)
            {
                if (_registered)
                {
                    return;
                }
                DbConfiguration.Loaded += (sender, e) => e.AddDependencyResolver(new SqliteDependencyResolver(), true);
                DbInterception.Add(new TSqlInterceptor());
                _registered = true;
            }
        }
    }
}
