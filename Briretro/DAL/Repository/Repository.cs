/*
 * Implements IRepository over one DbContext, and every call works on that context's set of T.
 * Nothing is written until the context's SaveChanges runs, so several repositories that share one
 * context save together.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Migrations;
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
            // Folds the includes onto the base set: with includes a and b the result is
            // Set.Include(a).Include(b), and with none it is the plain set.
            return includes.Aggregate(Query(), (query, include) => query.Include(include));
        }

        public T GetByKey(params object[] keys)
        {
            // Find returns an entity the context already tracks without a query, and otherwise
            // queries the database; keys go in model key order, and null comes back when no row
            // matches.
            return _context.Set<T>().Find(keys);
        }

        public T Add(T entity)
        {
            return _context.Set<T>().Add(entity);
        }

        /// <summary>
        /// Stores the values of the entity; one that the context does not track is matched to the stored one by its key.
        /// </summary>
        public void Update(T entity)
        {
            // A tracked entity needs nothing here, because the change tracker picks up its edits
            // at SaveChanges.
            if (_context.Entry(entity).State == EntityState.Detached)
            {
                // Copies only scalar values onto the stored entity loaded by key; the navigation
                // properties of the entity passed in are not carried over.
                _context.Entry(_context.Set<T>().Find(KeyValues(entity))).CurrentValues.SetValues(entity);
            }
        }

        public void AddOrUpdate(T entity)
        {
            // The Migrations AddOrUpdate matches on the key and queries the database to decide
            // between insert and update.
            _context.Set<T>().AddOrUpdate(entity);
        }

        public void Delete(T entity)
        {
            _context.Set<T>().Remove(entity);
        }

        public void Delete(object key)
        {
            // The key is passed as one value, so this suits single-column keys.
            Delete(GetByKey(key));
        }

        private object[] KeyValues(T entity)
        {
            // Key members come from EF's model in key order, e.g. ViewID then PrincipalID for
            // PL_CategoryOrder, which is the order Find expects.
            var entityType = ((IObjectContextAdapter)_context).ObjectContext.CreateObjectSet<T>().EntitySet.ElementType;
            // Each value is read by reflection from the CLR property of the same name.
            return entityType.KeyMembers.Select(x => typeof(T).GetProperty(x.Name).GetValue(entity)).ToArray();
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
