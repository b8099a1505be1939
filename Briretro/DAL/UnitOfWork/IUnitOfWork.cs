/*
 * One context's worth of work: repositories that share the context, a single save for all their
 * changes, and raw SQL commands and queries on its connection; Dispose releases the context.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Briretro.DAL.Repository;

namespace Briretro.DAL.UnitOfWork
{
    public interface IUnitOfWork : IDisposable
    {
        IRepository<T> GetRepository<T>() where T : class;
        int SaveChanges();
        int SqlCommand(string sql, params object[] parameters);
        IEnumerable<T> SqlQuery<T>(string sql, params object[] parameters);
        int SqlQuery(string sql, CommandType commandType);
    }
}
