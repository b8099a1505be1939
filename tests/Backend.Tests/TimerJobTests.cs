/*
 * Tests that Global.Start, given a scope holding a recording module, a succeeding job and a
 * throwing job, calls the module hooks in order and runs both jobs to an end, with results the
 * timer-job validation accepts. A second test starts the site through a shell script and waits for
 * a line in its log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Autofac;
using Briretro.BLL;
using Briretro.BLL.Configuration;
using Briretro.BLL.EnvironmentValidation;
using Briretro.BLL.IoC;
using Briretro.BLL.Timerjobs;
using GUI.Web;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The Site collection gives these tests the shared SiteFixture, and xUnit does not run them in
    /// parallel with the rest of that collection.
    /// </summary>
    [Collection("Site")]
    public class TimerJobTests
    {
        /// <summary>
        /// Taking the fixture makes xUnit create it before these tests run.
        /// </summary>
        public TimerJobTests(SiteFixture site)
        {
        }

        [Fact]
        public void Start_starts_the_modules_and_runs_the_timer_jobs_which_the_validation_then_sees()
        {
            var validation = Ioc.Resolve<ValidateTimerjobsAreRunning>();
            var module = new Module();

            // The module and both jobs are registered only in this child scope, which is then
            // handed to Global.Start.
            using (var scope = Ioc.Container.BeginLifetimeScope(x =>
            {
                x.RegisterInstance(module).As<IMeldeviaModule>();
                x.RegisterType<Job>().AsSelf().As<IMeldeviaTimerJob>();
                x.RegisterType<FailingJob>().AsSelf().As<IMeldeviaTimerJob>();
            }))
            using (Global.Start(scope))
            {
                // Polls for up to 60000 ms until the repository holds as many ended entries as the
                // scope resolves jobs, two here, while the site is still started.
                Assert.True(SpinWait.SpinUntil(() => Ioc.Resolve<IMeldeviaTimerJobRepository>().GetInformations().Count(x => x.Ended != null) == scope.Resolve<IEnumerable<IMeldeviaTimerJob>>().Count(), 60000));
            }

            Assert.Equal(new[] { "ApplicationStart", "ApplicationReady" }, module.Calls);
            var informations = Ioc.Resolve<IMeldeviaTimerJobRepository>().GetInformations().ToDictionary(x => x.Name, x => x.Message);
            // Names become dictionary keys, so the two jobs' names must differ or ToDictionary
            // throws.
            Assert.Equal("Succeeded", informations["Test job"]);
            // The thrown exception's message follows "Failed: ".
            Assert.Equal("Failed: job broke", informations["Failing test job"]);
            Assert.Equal(EnvironmentValidationStatus.Success, validation.Run(false).Status);
        }

        [Fact]
        public void Started_site_writes_the_programs_log_lines_to_its_log()
        {
            var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../.."));
            // Runs stubs/services.sh under bash from the root, two folders above the output
            // directory, and waits for it to exit.
            Action<string> services = arguments => Process.Start(new ProcessStartInfo("bash", "stubs/services.sh " + arguments) { WorkingDirectory = root, UseShellExecute = false }).WaitForExit();
            // This count is passed back to the script's stop command in the finally block.
            var started = File.ReadAllLines(Path.Combine(root, ".local/started")).Length;
            try
            {
                services("site");
                using (var client = new HttpClient())
                {
                    // The response is not checked.
                    client.GetAsync("http://127.0.0.1:8080/api/meldevia/365/health").Wait();
                }
                var log = Path.Combine(root, ".local/logs/fastcgi.log");
                Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(log).Contains("Timer job 'BusinessApp Install newly created sitecollections' runs every"), 60000));
            }
            finally
            {
                services("stop " + started);
            }
        }

        /// <summary>
        /// Records each hook call so the order can be asserted after the site stops.
        /// </summary>
        private class Module : IMeldeviaModule
        {
            public List<string> Calls { get; } = new List<string>();
            public void ApplicationStart() => Calls.Add("ApplicationStart");
            public void ApplicationReady() => Calls.Add("ApplicationReady");
        }

        private class Job : IMeldeviaTimerJob
        {
            /// <summary>
            /// Virtual so FailingJob can give itself another name.
            /// </summary>
            public virtual string Name => "Test job";
            public int TimeoutAfterHoursDefaultValue => 1;
            public int DefaultIntervalInMinutes => 1;
            /// <summary>Reads a site file as the install job does (MapPath outside a request).</summary>
            public virtual void Execute()
            {
                // The text is thrown away; a missing file or failed mapping makes the job fail.
                System.IO.File.ReadAllText(System.Web.Hosting.HostingEnvironment.MapPath("~/Templates/BriretroBase.xml"));
            }
        }

        private class FailingJob : Job
        {
            public override string Name => "Failing test job";
            public override void Execute() => throw new InvalidOperationException("job broke");
        }
    }
}
