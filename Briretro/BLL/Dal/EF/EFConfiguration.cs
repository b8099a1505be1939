using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.SqlServer;

namespace Briretro.BLL.Dal.EF
{
	/// <summary>
	/// Configures Entity Framework to retry failed queries and handle the case 
	/// where the commit is successful on the server, but the client does not see that discovered. 
	/// Based on: http://entityframework.net/connection-resiliency
	/// </summary>
    public class EFConfiguration : DbConfiguration
    {
        /// <summary>
        /// The execution strategy retries transient SQL errors. With a retrying strategy, EF6 does
        /// not allow transactions the caller starts itself.
        /// </summary>
        public EFConfiguration()
        {
            SetTransactionHandler("System.Data.SqlClient", () => new CommitFailureHandler());
            SetExecutionStrategy("System.Data.SqlClient", () => new SqlAzureExecutionStrategy());
        }
    }
}
