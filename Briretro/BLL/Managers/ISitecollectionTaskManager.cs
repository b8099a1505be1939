/*
 * Queues an install for a site collection URL, processes its queue and reports a task's progress.
 */
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Managers
{
    public interface ISitecollectionTaskManager
    {
        SitecollectionTaskQueue EnqueueInstall(string url);
        SitecollectionTaskQueue ProcessTaskQueueBlocking(string url);
        void SetSitecollectionTaskProgress(int taskID, int progress, int total, string message);
    }
}
