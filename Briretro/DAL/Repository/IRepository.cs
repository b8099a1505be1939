/*
 * Generic data access to one entity type: LINQ queries with optional eager loading, lookup by key,
 * adds, updates, deletes and raw SQL; their changes reach the database when the context is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Briretro.DAL.Repository
{
    public interface IRepository<T> where T : class
    {
        IQueryable<T> Query();
        IQueryable<T> Query(params Expression<Func<T, object>>[] includes);
        T GetByKey(params object[] keys);
        T Add(T entity);
        void Update(T entity);
        void AddOrUpdate(T entity);
        void Delete(T entity);
        void Delete(object key);
        IEnumerable<T> SqlQuery(string sql, params object[] parameters);
    }
}
