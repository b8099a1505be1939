/*
 * Keeps a database queue of install tasks, one per row and each linked to a site collection row,
 * and runs them through the app life-cycle manager. EnqueueInstall records a task and starts a
 * background pass, and a blocking call can drive the same queue for one site. Claim is an atomic
 * update of Started, so a task runs only once even when the background pass and a blocking caller
 * race. At most one task per site runs at a time. Progress, the end time and failures are written
 * back to the task row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Briretro.BLL.IoC;
using Briretro.DAL.EF.DAL;
using Autofac;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// The queue of Meldevia installs on site collections (table SitecollectionTaskQueue, one row a task, its site in
    /// Version_Sitecollections). An enqueued install is carried out in the background, a few sites at a time.
    /// </summary>
    public class SitecollectionTaskManager : ISitecollectionTaskManager
    {
        /// <summary>
        /// The number of slots in the task array, so at most this many installs run in parallel.
        /// </summary>
        private const int NumberOfSiteCollectionsToUpgradeSimultaneous = 4;
        private readonly ILogger _logger;

        public SitecollectionTaskManager(ILogger logger)
        {
            _logger = logger;
        }

        public SitecollectionTaskQueue EnqueueInstall(string url)
        {
            SitecollectionTaskQueue task;
            using (var dal = new MeldeviaContainer())
            {
                var sitecollection = dal.Version_Sitecollections.FirstOrDefault(x => x.Url == url);
                if (sitecollection == null)
                {
                    sitecollection = dal.Version_Sitecollections.Add(new Version_Sitecollections { Url = url, Status = "new", Message = "" });
                    dal.SaveChanges();
                }
                // A task that is still waiting for the same site is reused, so enqueuing twice
                // before a start adds no second row.
                task = dal.SitecollectionTaskQueue.FirstOrDefault(x => x.SitecollectionID == sitecollection.Id && x.Started == null);
                if (task == null)
                {
                    task = dal.SitecollectionTaskQueue.Add(new SitecollectionTaskQueue { SitecollectionID = sitecollection.Id, Total = 100, Message = "Queued", Queued = DateTime.UtcNow });
                    dal.SaveChanges();
                }
            }
            // The background pass handles every queued site, not only this one.
            Utilities.Utilities.QueueBackgroundWorkItem(ct =>
            {
                try
                {
                    ProcessTaskQueue();
                }
                finally
                {
                    // The pool thread goes back without the request it was lent.
                    HttpContext.Current = null;
                    Thread.CurrentPrincipal = null;
                }
            });
            return task;
        }

        /// <summary>
        /// Carries out the queued tasks of the site now (or waits for the one the background already runs); returns the last.
        /// </summary>
        public SitecollectionTaskQueue ProcessTaskQueueBlocking(string url)
        {
            while (true)
            {
                foreach (var id in GetQueuedTaskIds(url))
                {
                    // Claim fails when another worker has taken the task already, and that task is
                    // skipped here. The loop below then waits until that worker finishes it.
                    if (Claim(id))
                    {
                        RunTask(id);
                    }
                }
                using (var dal = new MeldeviaContainer())
                {
                    // The newest task for the site decides when the wait ends. Null is returned
                    // when the site has no task at all.
                    var task = (from t in dal.SitecollectionTaskQueue
                                join s in dal.Version_Sitecollections on t.SitecollectionID equals s.Id
                                where s.Url == url
                                orderby t.Id descending
                                select t).FirstOrDefault();
                    if (task == null || task.Ended != null)
                    {
                        return task;
                    }
                }
                // The loop polls once a second until the newest task has an end time.
                Thread.Sleep(1000);
            }
        }

        public void SetSitecollectionTaskProgress(int taskID, int progress, int total, string message)
        {
            using (var dal = new MeldeviaContainer())
            {
                var task = dal.SitecollectionTaskQueue.Find(taskID);
                if (task != null)
                {
                    task.Progress = progress;
                    task.Total = total;
                    task.Message = message;
                    dal.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Runs the queued tasks, NumberOfSiteCollectionsToUpgradeSimultaneous at a time, until none is left (a task
        /// queued for a site while its install ran is taken after it).
        /// </summary>
        public void ProcessTaskQueue()
        {
            var queue = Utilities.Utilities.InitTaskQueue(NumberOfSiteCollectionsToUpgradeSimultaneous);
            // The caller's HttpContext is captured here so that each worker thread can see it
            // during the install.
            var httpContext = HttpContext.Current;
            foreach (var id in GetQueuedTaskIds(null))
            {
                var slot = Utilities.Utilities.GetEmptySlot(queue);
                // A negative slot means every slot is busy, so the loop waits for any running
                // install to finish.
                while (slot < 0)
                {
                    Task.WaitAny(queue);
                    slot = Utilities.Utilities.GetEmptySlot(queue);
                }
                if (Claim(id))
                {
                    queue[slot] = Task.Run(() =>
                    {
                        HttpContext.Current = httpContext;
                        try
                        {
                            RunTask(id);
                        }
                        finally
                        {
                            HttpContext.Current = null;
                        }
                    });
                }
            }
            Task.WaitAll(queue);
            // A task enqueued for a site while that site's install ran was left out of this pass,
            // so another pass starts until none is left.
            if (GetQueuedTaskIds(null).Any())
            {
                ProcessTaskQueue();
            }
        }

        /// <summary>The tasks waiting, the first of each site whose install is not running already.</summary>
        private static List<int> GetQueuedTaskIds(string url)
        {
            using (var dal = new MeldeviaContainer())
            {
                // A site with a task already started but not ended is excluded. Each remaining
                // site gives only its oldest waiting task.
                return (from t in dal.SitecollectionTaskQueue
                        join s in dal.Version_Sitecollections on t.SitecollectionID equals s.Id
                        where t.Started == null && (url == null || s.Url == url)
                            && !dal.SitecollectionTaskQueue.Any(r => r.SitecollectionID == t.SitecollectionID && r.Started != null && r.Ended == null)
                        group t by t.SitecollectionID into site
                        select site.Min(x => x.Id)).ToList();
            }
        }

        private static bool Claim(int id)
        {
            using (var dal = new MeldeviaContainer())
            {
                // Exactly one affected row means this caller set Started first. Zero means the
                // task was taken or does not exist.
                return dal.Database.ExecuteSqlCommand("UPDATE SitecollectionTaskQueue SET Started = @p0 WHERE Id = @p1 AND Started IS NULL", DateTime.UtcNow, id) == 1;
            }
        }

        private void RunTask(int id)
        {
            string url;
            using (var dal = new MeldeviaContainer())
            {
                url = dal.Version_Sitecollections.Find(dal.SitecollectionTaskQueue.Find(id).SitecollectionID).Url;
            }
            try
            {
                using (var scope = Ioc.Container.BeginLifetimeScope())
                {
                    scope.Resolve<IAppLifeCycleManager>().InstallApp(url, new Dictionary<string, object>(), id);
                }
            }
            catch (Exception ex)
            {
                // The failure is stored as progress -1, with the exception message as the task
                // message.
                _logger.Error($"Install on {url} failed", ex);
                SetSitecollectionTaskProgress(id, -1, 100, ex.Message);
            }
            // The end time is set after success or failure alike. This frees the site for its next
            // task and ends any blocking wait.
            using (var dal = new MeldeviaContainer())
            {
                dal.SitecollectionTaskQueue.Find(id).Ended = DateTime.UtcNow;
                dal.SaveChanges();
            }
        }
    }
}
