/*
 * Keeps one TimerJobInformation row per job name through the unit of work and saves after each
 * change. For a given name, SetStarted must come before SetEnded. SetStarted creates the row when
 * it is missing, while SetEnded looks the row up with First and throws if none exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;

namespace Briretro.BLL.Timerjobs
{
    /// <summary>
    /// The last run of each timer job, one row a job in table TimerJobInformation.
    /// </summary>
    public class MeldeviaTimerJobRepository : IMeldeviaTimerJobRepository
    {
        private readonly IUnitOfWork _unitOfWork;

        public MeldeviaTimerJobRepository(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public IEnumerable<TimerJobInformation> GetInformations()
        {
            return _unitOfWork.GetRepository<TimerJobInformation>().Query().ToList();
        }

        public void SetStarted(string name)
        {
            var information = _unitOfWork.GetRepository<TimerJobInformation>().Query().FirstOrDefault(x => x.Name == name);
            if (information == null)
            {
                information = new TimerJobInformation { Name = name };
                _unitOfWork.GetRepository<TimerJobInformation>().Add(information);
            }
            // Clearing Ended and Message marks the run as in progress, so a reader cannot take the
            // previous run's result for the current one.
            information.StartedUtc = DateTime.UtcNow;
            information.Ended = null;
            information.Message = null;
            _unitOfWork.SaveChanges();
        }

        public void SetEnded(string name, string message)
        {
            // Uses UTC like SetStarted, so Ended minus StartedUtc gives the run's duration.
            var information = _unitOfWork.GetRepository<TimerJobInformation>().Query().First(x => x.Name == name);
            information.Ended = DateTime.UtcNow;
            information.Message = message;
            _unitOfWork.SaveChanges();
        }
    }
}
