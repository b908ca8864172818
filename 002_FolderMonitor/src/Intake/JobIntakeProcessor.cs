/*
 * Submits one intake file to the workflow service and records the outcome on a new job. Process
 * builds a Pending job through the factory, opens a per-job logger and awaits SubmitToIntake. The
 * outcome becomes the job's disposition: Completed on success, Deferred for a
 * TransientIntakeException, Error for any other exception. The logger is disposed whatever
 * happens. Only deferred jobs have their log file moved into the archive here. The job is returned
 * for the caller to act on its disposition.
 */
using FolderMonitor.Intake.Factory;
using FolderMonitor.Intake.Models;
using FolderMonitor.Logging;
using FolderMonitor.Workflow;
using Serilog;
using Serilog.Core;
using System;
using System.IO;
using System.Threading.Tasks;

namespace FolderMonitor.Intake
{
    /// <summary>
    /// Performs a single-file intake processing run
    /// </summary>
    public class JobIntakeProcessor : IJobIntakeProcessor
    {

        #region Member Variables

            private readonly IIntakeFileJobFactory jobFactory;

            private readonly IWorkflowClient workflow;
            
            private readonly ILogFactory logFactory;

        #endregion
        #region Constructors

            public JobIntakeProcessor(IWorkflowClient workflow, ILogFactory logFactory, IIntakeFileJobFactory jobFactory)
            {
                this.workflow = workflow ?? throw new ArgumentNullException(nameof(workflow));
                this.logFactory = logFactory ?? throw new ArgumentNullException(nameof(logFactory));
                this.jobFactory = jobFactory ?? throw new ArgumentNullException(nameof(jobFactory));
            }

        #endregion
        #region Methods

            /// <summary>
            /// The file must be non-null and not Ignored. Exceptions from submission never escape,
            /// because they are turned into the returned job's disposition.
            /// </summary>
            public async Task<IntakeFileJob> Process(IntakeFile file)
            {
                if (file == null)
                {
                    throw new ArgumentNullException(nameof(file));
                }

                // Ignored files are refused with an exception rather than returned as a job, so
                // the caller must filter them out before calling.
                if (file.Disposition == IntakeDisposition.Ignored)
                {
                    throw new InvalidOperationException("Ignored files should not be submitted for processing.");
                }

                var job = jobFactory.CreateForProcessing(file);


                // Create a job logger
                var jobLog = (Logger)logFactory.CreateJob(job);

                // Each log line adds queue and job identifiers as properties, so entries from
                // different jobs can be told apart.
                jobLog.ForContext("queueId", job.QueueId)
                    .ForContext("queuePath", job.QueuePath)
                    .ForContext("jobId", job.JobId)
                    .Information("Processing file {File}", job.FilePath);

                try
                {
                    // Submit to intake service 
                    // Mark complete 
                    job.Document = await workflow.SubmitToIntake(job.JobId, job.AbsoluteFilePath, job.QueueId, job.FolderId);
                    // The reason is set to an empty string on success, not left unset.
                    job.Disposition = IntakeDisposition.Completed;
                    job.DispositionReason = string.Empty;

                    jobLog.ForContext("queueId", job.QueueId)
                        .ForContext("queuePath", job.QueuePath)
                        .ForContext("jobId", job.JobId)
                        .Information("File {File} submitted successfully", job.FilePath);
                }
                catch (TransientIntakeException transientError)
                {
                    // Transient infrastructure failures leave the file pending so it can be retried on a later pass.
                    job.Disposition = IntakeDisposition.Deferred;
                    job.DispositionReason = transientError.Message;

                    jobLog.ForContext("queueId", job.QueueId)
                        .ForContext("queuePath", job.QueuePath)
                        .ForContext("jobId", job.JobId)
                        .Warning(transientError, "File {File} submission deferred due to a transient infrastructure issue", job.FilePath);
                }
                catch (Exception error)
                {
                    // This clause takes every failure not matched above. The transient clause has
                    // to stay before it, since C# does not allow a general catch ahead of a more
                    // specific one.
                    job.Disposition = IntakeDisposition.Error;
                    job.DispositionReason = error.Message;
                    jobLog.ForContext("queueId", job.QueueId)
                        .ForContext("queuePath", job.QueuePath)
                        .ForContext("jobId", job.JobId)
                        .Error(error, "File {File} submission failed", job.FilePath);
                }
                finally
                {
                    // Disposal runs on every path and before TryArchiveTemporaryJobLog. As a
                    // result the job's logger is closed before its log file is moved.
                    jobLog.Dispose();
                }

                // Completed and Error jobs return with their log left where it is. Only Deferred
                // jobs are archived here.
                if (job.Disposition == IntakeDisposition.Deferred)
                {
                    // Deferred jobs stay pending for another attempt, so move the per-job log now
                    // to keep it out of the watched folder.
                    TryArchiveTemporaryJobLog(job);
                }

                return job;
            }

            /// <summary>
            /// Moves the job's log into the archive on a best-effort basis. The method does nothing
            /// when the log file does not exist. IO and access errors are swallowed, so a failed
            /// move never changes the job's result.
            /// </summary>
            private static void TryArchiveTemporaryJobLog(IntakeFileJob job)
            {
                try
                {
                    if (!File.Exists(job.AbsoluteLogFilePath))
                    {
                        return;
                    }

                    if (!Directory.Exists(job.AbsoluteArchivePath))
                    {
                        Directory.CreateDirectory(job.AbsoluteArchivePath);
                    }

                    // For a Deferred job, ArchivePath picks the Failed branch. A job with id "j1"
                    // in folder "in" therefore lands in [Archive]\Failed\<today>\in\j1.txt under
                    // the queue path.
                    File.Move(job.AbsoluteLogFilePath, job.AbsoluteArchiveLogFilePath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

        #endregion
    }
}
