using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Serilog.Core;

using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Intake;
using FolderMonitor.Intake.Filters;
using FolderMonitor.Intake.Models;
using FolderMonitor.Logging;


namespace FolderMonitor.Tasks.Intake
{
	/// <summary>
	/// The Process Intake Task
	/// </summary>
	public class ProcessIntakeTask : TaskActionWithLog, IProcessIntakeTask
	{
		/// <summary>
		/// Defines the settingsRepository
		/// </summary>
		private readonly IRepository<MonitorSettings> settingsRepository;

		/// <summary>
		/// Defines the folderFileMonitor
		/// </summary>
		private readonly IFolderFileMonitor folderFileMonitor;

		/// <summary>
		/// Defines the fileFilters
		/// </summary>
		private readonly IEnumerable<IFileFilter> fileFilters;

		/// <summary>
		/// Defines the processor
		/// </summary>
		private readonly IJobIntakeProcessor processor;

		/// <summary>
		/// Defines the archiver
		/// </summary>
		private readonly IJobArchiver archiver;

		/// <summary>
		/// Defines the jobManager
		/// </summary>
		private readonly IJobManager jobManager;

		/// <summary>
		/// Defines the logFactory
		/// </summary>
		private readonly ILogFactory logFactory;

		/// <summary>
		/// Initializes a new instance of the <see cref="ProcessIntakeTask"/> class.
		/// </summary>
		/// <param name="settingsRepository">The settingsRepository<see cref="IRepository{MonitorSettings}"/></param>
		/// <param name="folderFileMonitor">The folderFileMonitor<see cref="IFolderFileMonitor"/></param>
		/// <param name="fileFilters">The fileFilters<see cref="IEnumerable{IFileFilter}"/></param>
		/// <param name="processor">The processor<see cref="IJobIntakeProcessor"/></param>
		/// <param name="archiver">The archiver<see cref="IJobArchiver"/></param>
		/// <param name="jobManager">The jobManager<see cref="IJobManager"/></param>
		/// <param name="systemLog">The systemLog<see cref="ILogger"/></param>
		/// <param name="logFactory">The logFactory<see cref="ILogFactory"/></param>
		public ProcessIntakeTask(IRepository<MonitorSettings> settingsRepository, IFolderFileMonitor folderFileMonitor, IEnumerable<IFileFilter> fileFilters, IJobIntakeProcessor processor,
			IJobArchiver archiver, IJobManager jobManager, ILogger systemLog, ILogFactory logFactory) : base(systemLog)
		{
			// Checked explicitly even though the base constructor has already received the value.
			if (systemLog == null)
				throw new ArgumentNullException(nameof(systemLog));

			this.settingsRepository = settingsRepository ?? throw new ArgumentNullException(nameof(settingsRepository));
			this.folderFileMonitor = folderFileMonitor ?? throw new ArgumentNullException(nameof(folderFileMonitor));
			this.fileFilters = fileFilters ?? throw new ArgumentNullException(nameof(fileFilters));
			this.processor = processor ?? throw new ArgumentNullException(nameof(processor));
			this.archiver = archiver ?? throw new ArgumentNullException(nameof(archiver));
			this.jobManager = jobManager ?? throw new ArgumentNullException(nameof(jobManager));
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

			if (!settings.EnabledAndConfigured || cancellationToken.IsCancellationRequested) 
			{
				SystemLog.Debug("Intake processing aborted: Monitoring is disabled");

				return;
			}

			var queueLogsById = new Dictionary<string, Logger>(StringComparer.OrdinalIgnoreCase);
			var refinedList = new List<IntakeFile>();

			// Precomputed once per run for the scan message, for example extensions "pdf" and
			// "tif" give "Looking for PDF, TIF files".
			var extensions = (settings.FileExtensions?.Count ?? 0) == 0
				? "Intake file types are not specified."
				: $"Looking for {string.Join(", ", settings.FileExtensions).ToUpperInvariant()} files";

			try
			{
				foreach (var folder in settings.IntakeFolders)
				{
					// Keyed by queue id, case-insensitively; if two folders share a queue id, the
					// later logger replaces the earlier one in the map, which is disposed here.
					queueLogsById.GetValueOrDefault(folder.QueueId)?.Dispose();
					var queueLog = queueLogsById[folder.QueueId] = logFactory.CreateQueue(folder) as Logger;

					queueLog.ForContext("queueId", folder.QueueId).ForContext("queueName", folder.QueueName).Verbose($"Scanning queue folder {folder.FolderName} for new files\n{extensions}");

					// Materialised so the folder listing is taken once and is not re-enumerated while
					// filters change file dispositions.
					var files = folderFileMonitor.EnumerateFiles(folder).ToArray();

					foreach (var file in files)
					{
						// The first filter returning a disposition other than None decides the file's
						// fate; later filters are not consulted.
						foreach (var filter in fileFilters)
						{
							var result = filter.Evaluate(file);

							if (result.Disposition == IntakeDisposition.None) continue;

							queueLog.ForContext("queueId", folder.QueueId).ForContext("queueName", folder.QueueName).ForContext("filePath", file.FilePath).Information("File skipped by filter {Filter}\nReason: {Reason}", filter.GetType().Name, result.Reason);

							file.Disposition = result.Disposition;
							file.DispositionReason = result.Reason;

							break;
						}

						// Files marked by a filter are left in place and are not turned into jobs on
						// this run.
						if (file.Disposition != IntakeDisposition.None) continue;

						refinedList.Add(file);
					}					
				}

				// All folders are scanned before any file is processed, and files are handled oldest
				// first by creation time across every folder.
				foreach (var file in refinedList.OrderBy(f => f.Created))
				{
					// Every file in the list came from a folder scanned above, so its queue id has a
					// logger in the map.
					var queueLog = queueLogsById[file.QueueId];

					queueLog.ForContext("queueId", file.QueueId).ForContext("queuePath", file.QueuePath).Information("Processing started for file {FilePath}", file.FilePath);
				
					var job = await processor.Process(file);

					queueLog.ForContext("queueId", file.QueueId).ForContext("queuePath", file.QueuePath).Information("Processing completed for file {FilePath}\nDisposition: {Disposition}\nReason: {Reason}", file.FilePath, file.Disposition, file.DispositionReason);

					var success = await archiver.Process(job);

					if (success)
					{
						jobManager.RemovePending(job);

						queueLog.ForContext("queueId", file.QueueId).ForContext("queuePath", file.QueuePath).ForContext("jobId", job.JobId).Information("Archive completed\nFile: {File} => {ArchiveFile}\nLog: {Log} => {ArchiveLog}", job.AbsoluteFilePath, job.AbsoluteArchiveFilePath, job.AbsoluteLogFilePath, job.AbsoluteArchiveLogFilePath);
					}
					else
					{
						// Failed archives are recorded as pending so the archive retry task can pick
						// them up on a later run.
						jobManager.AddPending(job);

						queueLog.ForContext("queueId", file.QueueId).ForContext("queuePath", file.QueuePath).ForContext("jobId", job.JobId).Information("Archive failed\nFile: {File} => {ArchiveFile}\nLog: {Log} => {ArchiveLog}\nDisposition: {Disposition}\nReason: {Reason}", job.AbsoluteFilePath, job.AbsoluteArchiveFilePath, job.AbsoluteLogFilePath, job.AbsoluteArchiveLogFilePath, job.Disposition, job.DispositionReason);
					}
				}
			}
			finally
			{
				// Loggers are disposed only after all files are processed, because a file may need
				// its queue's logger at any point in the loop; also when the run throws.
				foreach (var queueLog in queueLogsById.Values)
				{
					queueLog.Dispose();
				}
			}
		}
	}
}
