/*
 * Contract for environment checks: each names its test, lists the validations it depends on, says
 * whether it may run without a signed-in user and in this context, may offer a fix, and reports
 * Success, Warning or Failed with a message.
 */
using System;
using System.Collections.Generic;

namespace Briretro.BLL.EnvironmentValidation
{
    public interface IEnvironmentValidation
    {
        IEnumerable<Type> DependentValidations { get; }
        string TestName { get; }
        bool AnonymousContextAllowed { get; }
        bool ShouldRunInThisContext { get; }
        Func<IssueFixResult> FixIssue { get; }
        EnvironmentValidationResult Run(bool isAnonymousContext);
    }

    public enum EnvironmentValidationStatus
    {
        Success,
        Warning,
        Failed
    }

    public class EnvironmentValidationResult
    {
        public EnvironmentValidationResult(EnvironmentValidationStatus status, string message)
        {
            Status = status;
            Message = message;
        }

        public EnvironmentValidationStatus Status { get; }
        public string Message { get; }
    }

    /// <summary>
    /// Outcome of FixIssue: whether the problem was fixed, with a message.
    /// </summary>
    public class IssueFixResult
    {
        public bool Fixed { get; set; }
        public string Message { get; set; }
    }
}
