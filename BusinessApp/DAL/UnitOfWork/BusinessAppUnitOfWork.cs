/*
 * Holds one BusinessAppContainer per instance. Every repository it hands out shares that context,
 * so one SaveChanges or SaveChangesAsync call commits all their pending changes together, and
 * Dispose releases the context.
 */
using System.Threading.Tasks;
using Briretro.DAL.Repository;
using BusinessApp.DAL.EF;

namespace BusinessApp.DAL.UnitOfWork
{
    public class BusinessAppUnitOfWork : IBusinessAppUnitOfWork
    {
        private readonly BusinessAppContainer _context = new BusinessAppContainer();

        public IRepository<T> GetRepository<T>() where T : class
        {
            // Each call builds a new repository object, but every one of them is bound to the same
            // context.
            return new Repository<T>(_context);
        }

        public int SaveChanges()
        {
            return _context.SaveChanges();
        }

        public Task<int> SaveChangesAsync()
        {
            return _context.SaveChangesAsync();
        }

        public void Dispose()
        {
            _context.Dispose();
        }
    }
}
