using System;

namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Tracks information about a file which previously failed submission to OBIAS.
    /// </summary>
    public class FailedFileData
    {
        /// <summary>
        /// Gets or sets the key used to identify the failed file locally.
        /// </summary>
        public string RetryKey { get; set; }

        /// <summary>
        /// Gets or sets the Unity Forms queue identifier from which the job was submitted.
        /// </summary>
        public string QueueId { get; set; }

        /// <summary>
        /// Gets or sets the full path to the file.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Gets or sets the number of attempts that have been made to submit the file.
        /// </summary>
        public int AttemptCount { get; set; }

        /// <summary>
        /// Gets or sets the Coordinated Universal Time (UTC) instant at which the file failed to submit.
        /// </summary>
        public DateTime FirstFailureTime { get; set; }

        /// <summary>
        /// Gets or sets the Coordinated Universal Time (UTC) instant at which the most recent
        /// submit attempt failed.
        /// </summary>
        public DateTime LastFailureTime { get; set; }

        /// <summary>
        /// Optionally gets or sets the exception message last returned in the failure response.
        /// </summary>
        public string LastFailureReason { get; set; }

        /// <summary>
        /// Optionally gets or sets the Coordinated Universal Time (UTC) instant at which the
        /// file was deferred.
        /// </summary>
        public DateTime? DeferralStartTime { get; set; }

        /// <summary>
        /// Gets a value indicating whether the instance has been deferred.
        /// </summary>
        public bool IsDeferred => DeferralStartTime.HasValue;

        /// <summary>
        /// Gets or sets the identifier of the job which failed to archive.
        /// </summary>
        public string LastJobId { get; set; }

        /// <summary>
        /// Gets a value indicating whether the instance has exceeded the specified timeout.
        /// </summary>
        /// <param name="timeout">
        /// The duration after which the instance has timed.
        /// </param>
        /// <returns>
        /// <see langword="true"/> if the instance is defsrred and the specified timeout is
        /// reached or exceeded; otherwise <see langword="false"/>.
        /// </returns>
        public bool HasDeferralTimedOut(TimeSpan timeout)
        {
            // A record that was never deferred never times out, whatever the timeout.
            if (IsDeferred)
            {
                if (DeferralStartTime.HasValue)
                {
                    // DeferralStartTime is compared with UtcNow, so it must be stored in UTC; a
                    // local time would shift the result by the UTC offset. The test is inclusive:
                    // deferred at 10:00 with a 30-minute timeout, this returns true from 10:30
                    // onward. A zero or negative timeout is reached at once.
                    return (DateTime.UtcNow - DeferralStartTime.Value) >= timeout;
                }
            }

            return false;
        }
    }
}
