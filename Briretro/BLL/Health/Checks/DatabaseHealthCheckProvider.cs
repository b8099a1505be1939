/*
 * Health check that opens a connection through the Entity Framework context and reports the
 * database name; the using block disposes the context, which closes the connection.
 */
using System.Threading.Tasks;
using Briretro.BLL.Health.Base;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Health.Checks
{
    public class DatabaseHealthCheckProvider : HealthCheckProviderBase
    {
        protected override string Name => "Database";
        protected override int SortOrder => 1;

        protected override async Task<string> RunCheckAsync()
        {
            using (var context = new MeldeviaContainer())
            {
                await context.Database.Connection.OpenAsync();
                return "Connected to the database " + context.Database.Connection.Database;
            }
        }
    }
}
