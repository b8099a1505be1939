using System;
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
    }
}
