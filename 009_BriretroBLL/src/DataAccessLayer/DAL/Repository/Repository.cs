using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace Briretro.DAL.Repository
{
    public class Repository<T> : IRepository<T> where T : class
    {
        private readonly DbContext _context;

        public Repository(DbContext context)
        {
            _context = context;
        }

        public IQueryable<T> Query()
        {
            return _context.Set<T>();
        }

        public IQueryable<T> Query(params Expression<Func<T, object>>[] includes)
        {
            return includes.Aggregate(Query(), (query, include) => query.Include(include));
        }

        public T GetByKey(object key)
        {
            return _context.Set<T>().Find(key);
        }

        public void Add(T entity)
        {
            _context.Set<T>().Add(entity);
        }

        public void Delete(T entity)
        {
            _context.Set<T>().Remove(entity);
        }

        /// <summary>
        /// Runs the query at once; the entities it returns are tracked by the context.
        /// </summary>
        public IEnumerable<T> SqlQuery(string sql, params object[] parameters)
        {
            return _context.Set<T>().SqlQuery(sql, parameters).ToList();
        }
    }
}
