/*
 * Retries archiving for intake jobs that an earlier run left pending. It reads the monitor
 * settings and stops when monitoring is off or cancellation was requested. Otherwise, for each
 * intake folder, it opens a per-queue logger and walks the job manager's pending jobs for that
 * folder. Jobs in the ArchivePending state go to the archiver. A job is removed from the pending
 * set only when archiving succeeds, so failed jobs are retried on the next run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Serilog.Core;

using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Intake;
using FolderMonitor.Intake.Models;
using FolderMonitor.Logging;

namespace FolderMonitor.Tasks.Intake
{
	/// <summary>
	/// Defines the <see cref="JobArchiveRetryTask" />
	/// </summary>
	public class JobArchiveRetryTask : TaskActionWithLog, IJobArchiveRetryTask
	{
		/// <summary>
		/// Defines the settingsRepository
		/// </summary>
		private readonly IRepository<MonitorSettings> settingsRepository;

		/// <summary>
		/// Defines the jobManager
		/// </summary>
		private readonly IJobManager jobManager;

		/// <summary>
		/// Defines the archiver
		/// </summary>
		private readonly IJobArchiver archiver;

		/// <summary>
		/// Defines the logFactory
		/// </summary>
		private readonly ILogFactory logFactory;

		/// <summary>
		/// Initializes a new instance of the <see cref="JobArchiveRetryTask"/> class.
		/// </summary>
		/// <param name="settingsRepository">The settingsRepository<see cref="IRepository{MonitorSettings}"/></param>
		/// <param name="jobManager">The jobManager<see cref="IJobManager"/></param>
		/// <param name="archiver">The archiver<see cref="IJobArchiver"/></param>
		/// <param name="systemLog">The systemLog<see cref="ILogger"/></param>
		/// <param name="logFactory">The logFactory<see cref="ILogFactory"/></param>
		public JobArchiveRetryTask(IRepository<MonitorSettings> settingsRepository, IJobManager jobManager, IJobArchiver archiver, ILogger systemLog, ILogFactory logFactory) : base(systemLog)
		{
			this.settingsRepository = settingsRepository ?? throw new ArgumentNullException(nameof(settingsRepository));
			this.jobManager = jobManager ?? throw new ArgumentNullException(nameof(jobManager));
			this.archiver = archiver ?? throw new ArgumentNullException(nameof(archiver));
			this.logFactory = logFactory ?? throw new ArgumentNullException(nameof(logFactory));
		}

		/// <summary>
		/// The Execute
		/// </summary>
		/// <param name="cancellationToken">The cancellationToken<see cref="CancellationToken"/></param>
		/// <returns>The <see cref="Task"/></returns>
		public override async Task Execute(CancellationToken cancellationToken)
		{
			var settings = settingsRepository.Read(new MonitorSettings()) as MonitorSettings;

			// Cancellation is checked only before the loop; once started, the run covers all
			// folders.
			if (!settings.EnabledAndConfigured || cancellationToken.IsCancellationRequested)
			{
				SystemLog.Debug("Archive processing aborted: Monitoring is disabled");

				return;
			}

			foreach (var folder in settings.IntakeFolders)
			{
				// The using declaration disposes this folder's logger at the end of each folder
				// iteration.
				using var queueLog = logFactory.CreateQueue(folder) as Logger;

				queueLog.ForContext("queueId", folder.QueueId).ForContext("queueName", folder.QueueName).Information("Checking folder {Folder} for jobs pending archive", folder.FolderName);

				foreach (var job in jobManager.EnumeratePending(folder))
				{
					// Pending jobs in any other state are skipped and left in the pending set as
					// they are.
					if (job.Disposition != IntakeDisposition.ArchivePending)
					{
						queueLog.ForContext("queueId", folder.QueueId).ForContext("queueName", folder.QueueName).ForContext("jobId", job.JobId).Debug("Skipping job archive\nDisposition: {Disposition}\nReason: {Reason}", job.Disposition, job.DispositionReason);

						continue;
					}

					queueLog.ForContext("queueId", job.QueueId).ForContext("queuePath", job.QueuePath).ForContext("jobId", job.JobId).Information("Archiving job\nFile: {File} => {ArchiveFile}\nLog: {Log} => {ArchiveLog}", job.AbsoluteFilePath, job.AbsoluteArchiveFilePath, job.AbsoluteLogFilePath, job.AbsoluteArchiveLogFilePath);

					// A false result leaves the job pending, so the next execution tries it again.
					var success = await archiver.Process(job);

					if (!success)
					{
						queueLog.ForContext("queueId", job.QueueId).ForContext("queuePath", job.QueuePath).ForContext("jobId", job.JobId).Information("Archive job failed\nDisposition: {Disposition}\nReason: {Reason}", job.Disposition, job.DispositionReason);

						continue;
					}

					// Removal happens only after a successful archive, so a job is never dropped
					// from the pending set without being archived.
					jobManager.RemovePending(job);

					queueLog.ForContext("queueId", job.QueueId).ForContext("queuePath", job.QueuePath).ForContext("jobId", job.JobId).Information("Archive job completed");
				}
			}
		}
	}
}
