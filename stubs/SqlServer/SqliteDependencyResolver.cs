// Stand-in for SQL Server on SQLite: the EF6 services that make System.Data.SQLite the provider.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

namespace Stubs.SqlServer
{
    public class SqliteDependencyResolver : IDbDependencyResolver, IDbProviderFactoryResolver
    {
        private const string InvariantName = "System.Data.SQLite.EF6";
        private static readonly string[] InvariantNames = { "System.Data.SQLite", InvariantName };
        private static readonly DbProviderServices ProviderServices =
            (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));

        public object GetService(Type type, object key)
        {
            var name = key as string;
            if (type == typeof(DbProviderServices) && Array.IndexOf(InvariantNames, name) >= 0)
            {
                return ProviderServices;
            }
            if (type == typeof(DbProviderFactory) && Array.IndexOf(InvariantNames, name) >= 0)
            {
                return SQLiteFactory.Instance;
            }
            if (type == typeof(IProviderInvariantName) && key is SQLiteFactory)
            {
                return new ProviderInvariantName();
            }
            if (type == typeof(IDbProviderFactoryResolver))
            {
                return this;
            }
            return null;
        }

        public IEnumerable<object> GetServices(Type type, object key)
        {
            var service = GetService(type, key);
            return service == null ? new object[0] : new[] { service };
        }

        public DbProviderFactory ResolveProviderFactory(DbConnection connection)
        {
            if (connection is SQLiteConnection)
            {
                return SQLiteFactory.Instance;
            }
            if (connection is EntityConnection)
            {
                return EntityProviderFactory.Instance;
            }
            return DbProviderFactories.GetFactory(connection);
        }

        private class ProviderInvariantName : IProviderInvariantName
        {
            public string Name
            {
                get { return InvariantName; }
            }
        }
    }
}
