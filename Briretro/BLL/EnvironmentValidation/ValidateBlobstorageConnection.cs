/*
 * Environment validation that reuses the blob storage health check: it runs the check
 * synchronously, maps a successful result to Success and any other to Failed, and builds a message
 * from the outcome.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Briretro.BLL.Health.Checks;

namespace Briretro.BLL.EnvironmentValidation
{
    public class ValidateBlobstorageConnection : IEnvironmentValidation
    {
        private readonly BlobStorageHealthCheckProvider _blobStorageHealthCheckProvider;

        public ValidateBlobstorageConnection(BlobStorageHealthCheckProvider blobStorageHealthCheckProvider)
        {
            _blobStorageHealthCheckProvider = blobStorageHealthCheckProvider;
        }

        /// <summary>
        /// No dependencies: this returns null, not an empty sequence.
        /// </summary>
        public IEnumerable<Type> DependentValidations => null;

        public string TestName => "Is the blob storage connection working";

        public bool AnonymousContextAllowed => true;

        bool IEnvironmentValidation.ShouldRunInThisContext => true;

        /// <summary>
        /// Never assigned, so always null: this check offers no fix.
        /// </summary>
        public Func<IssueFixResult> FixIssue { get; }

        public EnvironmentValidationResult Run(bool isAnonymousContext)
        {
            // Task.Run moves the async check onto a thread-pool thread before blocking on it, so
            // its continuations do not need the caller's synchronization context.
            var result = Task.Run(() => _blobStorageHealthCheckProvider.GetHealthCheckAsync()).GetAwaiter().GetResult();
            var status = result.Success ? EnvironmentValidationStatus.Success : EnvironmentValidationStatus.Failed;
            // In an anonymous context the check's detail message is left out, so the caller sees
            // only the short success or failure text without the error after the colon.
            return new EnvironmentValidationResult(status, $"{(result.Success ? "Connection successfull" : "Connection failed")}{(isAnonymousContext ? "" : $": {result.Message}")}");
        }
    }
}
