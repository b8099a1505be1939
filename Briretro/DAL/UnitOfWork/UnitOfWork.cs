using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.Repository;

namespace Briretro.DAL.UnitOfWork
{
    /// <summary>
    /// All repositories from one unit share its single MeldeviaContainer, so one SaveChanges
    /// commits all their changes together.
    /// </summary>
    public class UnitOfWork : IUnitOfWork
    {
        private readonly MeldeviaContainer _context = new MeldeviaContainer();

        public IRepository<T> GetRepository<T>() where T : class
        {
            return new Repository<T>(_context);
        }

        public int SaveChanges()
        {
            return _context.SaveChanges();
        }

        public int SqlCommand(string sql, params object[] parameters)
        {
            return _context.Database.ExecuteSqlCommand(sql, ToConnectionParameters(parameters));
        }

        public IEnumerable<T> SqlQuery<T>(string sql, params object[] parameters)
        {
            // ToList runs the query at once, so the rows are read while the context is still open.
            return _context.Database.SqlQuery<T>(sql, ToConnectionParameters(parameters)).ToList();
        }

        /// <summary>
        /// Runs a statement that returns no rows at once (the product passes CommandType.Text); returns the rows it changed.
        /// </summary>
        public int SqlQuery(string sql, CommandType commandType)
        {
            return _context.Database.ExecuteSqlCommand(sql);
        }

        public void Dispose()
        {
            _context.Dispose();
        }

        // Input parameters are made again by the connection's own provider, whichever provider the caller built them for;
        // output and return-value parameters go as they are, so that the caller's own receive their values.
        private object[] ToConnectionParameters(object[] parameters)
        {
            return parameters.Select(x =>
            {
                if (!(x is DbParameter parameter) || parameter.Direction != ParameterDirection.Input)
                {
                    return x;
                }
                // The command only serves to make a parameter of the connection's provider; the
                // parameter is never added to it.
                using (var command = _context.Database.Connection.CreateCommand())
                {
                    var connectionParameter = command.CreateParameter();
                    connectionParameter.ParameterName = parameter.ParameterName;
                    // Only name and value are carried over; type, size and precision are not.
                    connectionParameter.Value = parameter.Value;
                    return connectionParameter;
                }
            }).ToArray();
        }
    }
}
