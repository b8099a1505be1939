/*
 * Contract for the BusinessApp unit of work: typed repositories over one context, a synchronous or
 * asynchronous save, and disposal.
 */
using System;
using System.Threading.Tasks;
using Briretro.DAL.Repository;

namespace BusinessApp.DAL.UnitOfWork
{
    public interface IBusinessAppUnitOfWork : IDisposable
    {
        IRepository<T> GetRepository<T>() where T : class;
        int SaveChanges();
        Task<int> SaveChangesAsync();
    }
}
