/*
 * Archives intake jobs that are waiting to be archived, one folder at a time. Execute reads the
 * monitor settings and returns early when monitoring is not enabled and configured, or when
 * cancellation was already requested. Otherwise, for each intake folder it opens a queue log and
 * walks the job manager's pending jobs. Jobs whose disposition is not ArchivePending are logged
 * and left alone; the rest go to the archiver. Only a job the archiver reports as done is removed
 * from the pending set, so a failed job is seen again on a later run. No exception is caught here,
 * so one thrown by the archiver or the job manager ends the whole run.
 */
using Autofac;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Intake;
using FolderMonitor.Intake.Models;
using FolderMonitor.Logging;
using Serilog;
using Serilog.Context;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FolderMonitor.Tasks.Intake
{
    /// <summary>
    /// Executes the job archive process
    /// </summary>
    public class JobArchiveRetryTask : TaskActionWithLog, IJobArchiveRetryTask
    {
        private readonly IRepository<MonitorSettings> settingsRepository;
        private readonly IJobManager jobManager;
        private readonly IJobArchiver archiver;
        private readonly ILogFactory logFactory;

        public JobArchiveRetryTask
        (
            IRepository<MonitorSettings> settingsRepository,
            IJobManager jobManager,
            IJobArchiver archiver,
            ILogger systemLog,
            ILogFactory logFactory
        ) : base(systemLog)
        {
            this.settingsRepository = settingsRepository ?? throw new ArgumentNullException(nameof(settingsRepository));
            this.jobManager = jobManager ?? throw new ArgumentNullException(nameof(jobManager));
            this.archiver = archiver ?? throw new ArgumentNullException(nameof(archiver));
            this.logFactory = logFactory ?? throw new ArgumentNullException(nameof(logFactory));
        }

        /// <summary>
        /// Triggers the job archive process
        /// </summary>
        public override async Task Execute(CancellationToken cancellationToken)
        {
            var settings = settingsRepository.Read(new MonitorSettings());

            // The token is read only here; once the folder loops start, cancellation is not
            // observed until Execute returns.
            if (!settings.EnabledAndConfigured || cancellationToken.IsCancellationRequested)
            {
                this.SystemLog.Debug("Archive processing aborted: Monitoring is disabled");
                return;
            }

            /* process archive for each folder */
            foreach (var folder in settings.IntakeFolders)
            {
                // This is the logger the factory creates for this folder, and the using
                // declaration disposes it when the folder's iteration ends.
                using var queueLog = logFactory.CreateQueue(folder) as Serilog.Core.Logger;
                {
                    queueLog.ForContext("queueId", folder.QueueId)
                        .ForContext("queueName", folder.QueueName)
                        .Information("Checking folder {Folder} for jobs pending archive", folder.FolderName);

                    /* process archive for each job */
                    foreach (var job in jobManager.EnumeratePending(folder))
                    {
                        /* skip jobs less than archive pending */
                        if (job.Disposition != IntakeDisposition.ArchivePending)
                        {
                            queueLog.ForContext("queueId", folder.QueueId)
                                .ForContext("queueName", folder.QueueName)
                                .ForContext("jobId", job.JobId)
                                .Debug("Skipping job archive\nDisposition: {Disposition}\nReason: {Reason}", job.Disposition, job.DispositionReason);
                            continue;
                        }

                        queueLog.ForContext("queueId", job.QueueId)
                            .ForContext("queuePath", job.QueuePath)
                            .ForContext("jobId", job.JobId)
                            .Information("Archiving job\nFile: {File} => {ArchiveFile}\nLog: {Log} => {ArchiveLog}",
                            job.AbsoluteFilePath, job.AbsoluteArchiveFilePath, job.AbsoluteLogFilePath, job.AbsoluteArchiveLogFilePath);

                        // Process reports success as a bool. On false the job is logged with its
                        // current Disposition and DispositionReason and is not removed, so it is
                        // tried again the next time Execute runs.
                        if (!await archiver.Process(job))
                        {
                            queueLog.ForContext("queueId", job.QueueId)
                            .ForContext("queuePath", job.QueuePath)
                            .ForContext("jobId", job.JobId)
                            .Information("Archive job failed\nDisposition: {Disposition}\nReason: {Reason}", job.Disposition, job.DispositionReason);
                            continue;
                        }

                        // Removal happens only after a successful archive, which is what keeps
                        // failed jobs in the pending list for the next pass.
                        jobManager.RemovePending(job);

                        queueLog.ForContext("queueId", job.QueueId)
                            .ForContext("queuePath", job.QueuePath)
                            .ForContext("jobId", job.JobId)
                            .Information("Archive job completed");
                    }
                }
            }
        }
    }
}
