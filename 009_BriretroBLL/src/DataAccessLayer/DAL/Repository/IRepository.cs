using System.Linq;

namespace Briretro.DAL.Repository
{
    public interface IRepository<T> where T : class
    {
        IQueryable<T> Query();
        void Add(T entity);
    }
}
