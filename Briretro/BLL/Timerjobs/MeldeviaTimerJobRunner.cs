/*
 * Schedules each resolved IMeldeviaTimerJob on its own System.Threading.Timer. Every tick resolves
 * a fresh instance by its concrete type inside a child lifetime scope. The _running map, shared by
 * all timer callbacks under a lock, holds the start time of each type's current run, so a tick is
 * skipped while the earlier run is younger than the job's timeout. Each run is recorded through
 * the repository, first as started and then as ended with a success or failure message. Calling
 * Start again adds a second set of timers. Dispose stops the timers but does not wait for runs
 * already in progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Autofac;
using Briretro.BLL.Managers;

namespace Briretro.BLL.Timerjobs
{
    /// <summary>
    /// Runs every registered timer job at start and then every DefaultIntervalInMinutes, each run in its own scope of the
    /// container and recorded in IMeldeviaTimerJobRepository. A run that is still going is not started again until it is
    /// older than TimeoutAfterHoursDefaultValue.
    /// </summary>
    public class MeldeviaTimerJobRunner : IDisposable
    {
        private readonly ILifetimeScope _scope;
        private readonly ILogger _logger;
        /// <summary>
        /// Holds the timers so they stay referenced and can be disposed; a Timer with no reference
        /// may be garbage collected and stop firing.
        /// </summary>
        private readonly List<Timer> _timers = new List<Timer>();
        /// <summary>
        /// Maps a concrete job type to the UTC start of its run in progress. It is read and written
        /// only under lock(_running).
        /// </summary>
        private readonly Dictionary<Type, DateTime> _running = new Dictionary<Type, DateTime>();

        public MeldeviaTimerJobRunner(ILifetimeScope scope, ILogger logger)
        {
            _scope = scope;
            _logger = logger;
        }

        public void Start()
        {
            foreach (var job in _scope.Resolve<IEnumerable<IMeldeviaTimerJob>>())
            {
                var type = job.GetType();
                // Intervals under one minute, including zero or negative ones, are raised to one
                // minute. For example, 0 gives 1 minute and 15 stays 15.
                var interval = TimeSpan.FromMinutes(Math.Max(1, job.DefaultIntervalInMinutes));
                _logger.Info($"Timer job '{job.Name}' runs every {interval.TotalMinutes} minutes");
                // A due time of zero runs the job at once. Only the captured type is passed to the
                // callback, not the job instance, so each tick resolves a new instance.
                _timers.Add(new Timer(_ => Run(type), null, TimeSpan.Zero, interval));
            }
        }

        private void Run(Type type)
        {
            // A job runs outside any request; Mono's HostingEnvironment.MapPath, which IIS answers without one, needs a
            // request of the application: the run gets one of the application's root.
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest(string.Empty, string.Empty, TextWriter.Null));
            try
            {
                using (var scope = _scope.BeginLifetimeScope())
                {
                    // The job is resolved by its concrete type, so a failure to resolve lands in
                    // the outer catch and is logged as not started.
                    var job = (IMeldeviaTimerJob)scope.Resolve(type);
                    // Taken before the lock and used as this run's token: the finally block
                    // removes the entry only while it still holds this value.
                    var runStarted = DateTime.UtcNow;
                    lock (_running)
                    {
                        // A tick is skipped while another run of the type started less than
                        // TimeoutAfterHoursDefaultValue hours ago. With a timeout of 2 and a run
                        // that started 3 hours ago, the entry is overwritten and a second run
                        // begins alongside the first. A timeout of 0 never skips.
                        if (_running.TryGetValue(type, out var started) && DateTime.UtcNow - started < TimeSpan.FromHours(job.TimeoutAfterHoursDefaultValue))
                        {
                            // Returning here still disposes the scope and clears
                            // HttpContext.Current through the using and finally blocks.
                            return;
                        }
                        _running[type] = runStarted;
                    }
                    try
                    {
                        Run(job, scope.Resolve<IMeldeviaTimerJobRepository>());
                    }
                    finally
                    {
                        lock (_running)
                        {
                            // When a timed-out run has been overtaken, the newer run owns the
                            // entry, so the older run must not remove it on finishing.
                            if (_running.TryGetValue(type, out var current) && current == runStarted)
                            {
                                _running.Remove(type);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Timer job {type.FullName} could not be started", ex);
            }
            finally
            {
                // Timer callbacks run on pooled threads that are reused, so the made-up context is
                // removed before the thread goes back to the pool.
                HttpContext.Current = null;
            }
        }

        private void Run(IMeldeviaTimerJob job, IMeldeviaTimerJobRepository repository)
        {
            // Stays Succeeded unless SetStarted or Execute throws. A failing SetStarted also skips
            // Execute and is reported as a job failure.
            string message = "Succeeded";
            try
            {
                repository.SetStarted(job.Name);
                job.Execute();
            }
            catch (Exception ex)
            {
                _logger.Error($"Timer job '{job.Name}' failed", ex);
                message = "Failed: " + ex.Message;
            }
            // Recording the end has its own try, so a failure here is logged without hiding the
            // job's outcome and does not escape to the timer.
            try
            {
                // If SetStarted failed before the row existed, the lookup in SetEnded throws and
                // lands in the catch below.
                repository.SetEnded(job.Name, message);
                _logger.Info($"Timer job '{job.Name}' ran: {message}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Timer job '{job.Name}' could not be recorded", ex);
            }
        }

        public void Dispose()
        {
            // Stops future ticks only; a callback that is already running goes on to its end.
            _timers.ForEach(x => x.Dispose());
            _timers.Clear();
        }
    }
}
