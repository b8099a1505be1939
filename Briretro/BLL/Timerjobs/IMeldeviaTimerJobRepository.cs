/*
 * Reads and records each timer job's last run: when it started, and when it ended with a message.
 */
using System.Collections.Generic;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Timerjobs
{
    public interface IMeldeviaTimerJobRepository
    {
        IEnumerable<TimerJobInformation> GetInformations();
        void SetStarted(string name);
        void SetEnded(string name, string message);
    }
}
