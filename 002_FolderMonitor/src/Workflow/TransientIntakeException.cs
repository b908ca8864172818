using System;

namespace FolderMonitor.Workflow
{
    /// <summary>
    /// Represents a transient failure when submitting a document for intake. These failures are
    /// expected to recover on their own (e.g. upstream dependency outage or temporary account-level
    /// feature gate) and the request should be retried later rather than being treated as a
    /// permanent failure.
    /// </summary>
    public class TransientIntakeException : Exception
    {
        /// <summary>
        /// Used for retryable HTTP statuses, where there is no underlying exception.
        /// </summary>
        public TransientIntakeException(string message) : base(message)
        {
        }

        /// <summary>
        /// Used for network failures and timeouts, keeping the original exception as
        /// InnerException.
        /// </summary>
        public TransientIntakeException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
