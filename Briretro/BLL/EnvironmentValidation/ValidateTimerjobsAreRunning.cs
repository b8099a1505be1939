/*
 * Environment check that judges whether timer jobs are running from the most recent Started time
 * among the timer job informations in IMeldeviaTimerJobRepository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.Timerjobs;

namespace Briretro.BLL.EnvironmentValidation
{
    public class ValidateTimerjobsAreRunning : IEnvironmentValidation
    {
        private readonly IMeldeviaTimerJobRepository _meldeviaTimerJobRepository;

        public ValidateTimerjobsAreRunning(IMeldeviaTimerJobRepository meldeviaTimerJobRepository)
        {
            _meldeviaTimerJobRepository = meldeviaTimerJobRepository;
        }

        public IEnumerable<Type> DependentValidations => null;

        public string TestName => "Are timerjobs running";

        public bool AnonymousContextAllowed => true;

        bool IEnvironmentValidation.ShouldRunInThisContext => true;

        public Func<IssueFixResult> FixIssue { get; }

        public EnvironmentValidationResult Run(bool isAnonymousContext)
        {
            // get current timerjob status
            DateTimeOffset lastRun = _meldeviaTimerJobRepository.GetInformations().Select(x => x.Started).DefaultIfEmpty(DateTimeOffset.MinValue).Max();
            
            // DefaultIfEmpty supplies MinValue when the repository returns no entries, since Max
            // on an empty sequence would throw. MinValue therefore means no job has ever started.
            if (lastRun == DateTimeOffset.MinValue)
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed, "Timerjobs has never run");

            // Elapsed time since the latest start, with DateTime.UtcNow converted to a
            // DateTimeOffset. Under 5 minutes is Success, 5 up to 60 is Warning, and 60 or more is
            // Failed, with minutes truncated in the message. For example, a start 4.9 minutes ago
            // reports Success with 4 minutes, and one 59.5 minutes ago reports Warning with 59.
            var result = (DateTime.UtcNow - lastRun);

            if (result.TotalMinutes < 5)
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Success, string.Format("Last timerjob run {0} minutes ago", (int)result.TotalMinutes));

            if (result.TotalMinutes < 60)
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Warning, string.Format("Last timerjob run {0} minutes ago", (int)result.TotalMinutes));

            return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed, string.Format("Timerjobs has not been running for {0} minutes", (int)result.TotalMinutes));
        }

    }
}
