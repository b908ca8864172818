using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Intake;
using FolderMonitor.Intake.Factory;
using FolderMonitor.Intake.Filters;
using FolderMonitor.Intake.Models;
using FolderMonitor.Intake.Signatures;
using FolderMonitor.Logging;
using FolderMonitor.Workflow.Models;
using Microsoft.Extensions.Caching.Memory;
using Serilog;
using Serilog.Core;

namespace FolderMonitor.Tasks.Intake
{
	/// <inheritdoc />
	public class ProcessIntakeTask : TaskActionWithLog, IProcessIntakeTask
	{
		#region Fields

		private readonly IRepository<MonitorSettings>	settingsRepository;
		private readonly IFolderFileMonitor				folderFileMonitor;
		private readonly IEnumerable<IFileFilter>		fileFilters;
		private readonly IJobIntakeProcessor			processor;
		private readonly IJobArchiver					archiver;
		private readonly IJobManager					jobManager;
		private readonly ILogFactory					logFactory;
		private readonly IFileSignatureProvider			signatureProvider;
		private readonly IIntakeFileJobFactory		jobFactory;
		private readonly IMemoryCache					failedAttemptCache;
		private readonly MemoryCacheEntryOptions		cacheEntryOptions;
		private const	int								MaximumSubmissionRetryCount = 3;

		/// <summary>
		/// Content hash TTL: tracks files that failed content-based retries.
		/// When the same file (by content hash) fails MAX times, we stop retrying.
		/// </summary>
		private static readonly	TimeSpan				FailedAttemptTTL = TimeSpan.FromMinutes(75);

		/// <summary>
		/// Deferred file TTL: absolute limit for how long a deferred file can sit in the queue.
		/// After this duration, a timeout error job is submitted for archival instead of retrying.
		/// </summary>
		private static readonly	TimeSpan				DeferredFilesTTL = TimeSpan.FromMinutes(60);

		/// <summary>
		/// Discriminated union for retry tracking keys.
		/// Content hashes track file failures; name-based keys track IO/access issues.
		/// </summary>
		private record RetryKeyInfo(string Key, bool IsAccessDenied = false, bool HasIOError = false)
		{
			/// <summary>True if the retry key is the file's content hash.</summary>
			public bool IsContentBased => !IsAccessDenied && !HasIOError;

			/// <summary>Creates a content-based retry key (file successfully hashed).</summary>
			public static RetryKeyInfo Content(string key) => new(key);

			/// <summary>Creates a name-based retry key due to IO error (file locked/deleted).</summary>
			public static RetryKeyInfo IOError(string key) => new(key, HasIOError: true);

			/// <summary>Creates a name-based retry key due to access denied (permission issue).</summary>
			public static RetryKeyInfo AccessDenied(string key) => new(key, IsAccessDenied: true);
		}
		#endregion
		#region Initialization

		/// <summary>
		/// Creates a new <see cref="ProcessIntakeTask"/> instance with access to required dependencies.
		/// </summary>
		/// <param name="settingsRepository">Provides access to system settings and intake folder configurations.</param>
		/// <param name="folderFileMonitor">Provides access to operating system hosted file system providers.</param>
		/// <param name="fileFilters">Provides file filters registered with the <see cref="ILifetimeScope"/>.</param>
		/// <param name="processor">Provides job intake initialization and processing functionality.</param>
		/// <param name="archiver">Provides method to relocate, rename and rewriting intake requests in the job source file.</param>
		/// <param name="jobManager">Provides runtime access to collection of pending intake jobs.</param>
		/// <param name="systemLog">Provides logging functionality that is <b>not scoped</b> to
		/// a specific queue or intake job instance. This instance will not log to job or queue logs.</param>
		/// <param name="logFactory">Provides method to create queue log instances.</param>
		/// <param name="signatureProvider">Provides file signature computation.</param>
		/// <param name="jobFactory">Factory for creating job instances, including error jobs for access denied scenarios.</param>
		/// <param name="memoryCache">In-memory cache for tracking failed attempts with TTL expiration.</param>
		/// <exception cref="ArgumentNullException">One of the constructor parameters is a null reference.</exception>
		public ProcessIntakeTask(IRepository<MonitorSettings> settingsRepository, IFolderFileMonitor folderFileMonitor,
				IEnumerable<IFileFilter> fileFilters, IJobIntakeProcessor processor, IJobArchiver archiver,
				IJobManager jobManager, ILogger systemLog, ILogFactory logFactory, IFileSignatureProvider signatureProvider,
				IIntakeFileJobFactory jobFactory, IMemoryCache memoryCache) : base(systemLog)
		{
			if (systemLog == null)
				throw new ArgumentNullException(nameof(systemLog));

			this.settingsRepository = settingsRepository ?? throw new ArgumentNullException(nameof(settingsRepository));
			this.folderFileMonitor = folderFileMonitor ?? throw new ArgumentNullException(nameof(folderFileMonitor));
			this.fileFilters = fileFilters ?? throw new ArgumentNullException(nameof(fileFilters));
			this.processor = processor ?? throw new ArgumentNullException(nameof(processor));
			this.archiver = archiver ?? throw new ArgumentNullException(nameof(archiver));
			this.jobManager = jobManager ?? throw new ArgumentNullException(nameof(jobManager));
			this.logFactory = logFactory ?? throw new ArgumentNullException(nameof(logFactory));
			this.signatureProvider = signatureProvider ?? throw new ArgumentNullException(nameof(signatureProvider));
			this.jobFactory = jobFactory ?? throw new ArgumentNullException(nameof(jobFactory));
			this.failedAttemptCache = memoryCache ?? throw new ArgumentNullException(nameof(memoryCache));

			// Each Set restarts the 75-minute absolute expiration, so tracking lives as long as a
			// file keeps failing or being deferred and lapses 75 minutes after its last recorded
			// attempt. Size = 1 lets entries go into a cache configured with a SizeLimit, which
			// requires every entry to declare a size.
			this.cacheEntryOptions = new MemoryCacheEntryOptions
			{
				AbsoluteExpirationRelativeToNow = FailedAttemptTTL,
				Size = 1
			};
		}
		#endregion
		#region Methods

		/// <inheritdoc />
		public override async Task Execute(CancellationToken cancellationToken)
		{
		MonitorSettings		settings = settingsRepository.Read(new MonitorSettings());
		Dictionary<string, Logger>		queueLogsById	= new(StringComparer.OrdinalIgnoreCase);
		List<IntakeFile>			filesToProcess = new();

			// Cancellation is checked only here; once scanning starts, the run goes to completion.
			if (settings.EnabledAndConfigured == false || cancellationToken.IsCancellationRequested)
			{
				SystemLog.Debug("Intake processing aborted: Monitoring is disabled");
				return;
			}

			// Used only in the scan log message; a null or empty extension list is reported, not
			// treated as an error.
			string	fileTypes = (settings.FileExtensions?.Count ?? 0) == 0
				? "Intake file types are not specified."
				: "Looking for " + string.Join(", ", settings.FileExtensions).ToUpperInvariant() + " files";

			try
			{
				foreach (IntakeFolder folder in settings.IntakeFolders)
				{
				// Cast to Serilog's Logger so it can be disposed after the run, since ILogger is not
				// disposable. Folders whose QueueIds differ only in case share one slot, and the later
				// folder's logger replaces the earlier one, which is disposed here.
				queueLogsById.GetValueOrDefault(folder.QueueId)?.Dispose();
				Logger	queueLog = queueLogsById[folder.QueueId] = (Logger) logFactory.CreateQueue(folder);

					queueLog
						.ForContext("queueId", folder.QueueId)
						.ForContext("queueName", folder.QueueName)
						.Verbose("Scanning queue folder " + folder.FolderName + " for new files\n" + fileTypes);

					// The file list is materialized first so files archived inside the loop do not
					// disturb the enumeration.
					foreach (IntakeFile file in folderFileMonitor.EnumerateFiles(folder).ToArray())
					{
						// Filters run in registration order and the first non-Pending result wins; the
						// break stops later filters, so the recorded reason is the first rejecting
						// filter's.
						foreach (IFileFilter filter in fileFilters)
						{
						FileFilterResult	result = filter.Evaluate(file);

							if (result.Disposition != IntakeDisposition.Pending)
							{
								// Log intake file skip in the queue log so operators see
								// why a file was rejected.
								queueLog
									.ForContext("queueId", folder.QueueId)
									.ForContext("queueName", folder.QueueName)
									.ForContext("filePath", file.FilePath)
									.Information("File skipped by filter {Filter}\nReason: {Reason}", filter.GetType().Name, result.Reason);

								// Update IntakeFile with filter result
								file.Disposition = result.Disposition;
								// Set before archiving because ArchiveErrorFile builds its error job
								// from file.DispositionReason.
								file.DispositionReason = result.Reason;

								// Archive error files immediately so they don't get
								// deleted without being archived.
								if (result.IsArchive)
								{
									await ArchiveErrorFile(file, queueLog);
								}

								break;
							}
						}

						// Add to processing queue if not rejected by any filter
						if (file.Disposition == IntakeDisposition.Pending)
						{
							// Files rejected by any filter, archived or not, never reach the
							// processing pass in this run.
							filesToProcess.Add(file);
						}
					}
				}

				// Process all files in temporal order (oldest first by creation timestamp)
				foreach (IntakeFile file in filesToProcess.OrderBy(f => f.Created))
				{
				// Files from every folder are merged and ordered by Created across queues. Each file's
				// QueueId must match a configured folder's QueueId, ignoring case, or this lookup
				// throws KeyNotFoundException.
				Logger queueLog = queueLogsById[file.QueueId];

					// Determine retry key used for failure and timeout tracking
					RetryKeyInfo retryKeyInfo = GetRetryKey(file, queueLog);

					// Check if this is a deferred file that has exceeded its timeout; submit error job instead
					if (failedAttemptCache.TryGetValue(retryKeyInfo.Key, out FailedFileData cachedData)
						&& cachedData.HasDeferralTimedOut(DeferredFilesTTL))
					{
					// The timeout check runs before the access-denied and retry-limit checks, so a
					// timed-out entry becomes a timeout error job however its key was derived.
					await HandlingDeferredFile(file, queueLog, retryKeyInfo, cachedData);
						continue;
					}

					// Access-denied files get no job, no archive and no cache update, so they are
					// scanned and hashed again next cycle. Their key has the same format as an
					// IO-error key, so only an entry left by an earlier IO error on the same file name
					// can time them out through the check above.
					if (!retryKeyInfo.IsAccessDenied)
					{
					IntakeFileJob job = await ProcessFileWithRetryLimitGuard(file, queueLog, retryKeyInfo);

						// Attempt to archive file using job
						if (await archiver.Process(job))
						{
							jobManager.RemovePending(job);
							queueLog
								.ForContext("queueId", file.QueueId)
								.ForContext("queuePath", file.QueuePath)
								.ForContext("jobId", job.JobId)
								.Information("Archive completed\nFile: {File} => {ArchiveFile}\nLog: {Log} => {ArchiveLog}",
									job.AbsoluteFilePath, job.AbsoluteArchiveFilePath, job.AbsoluteLogFilePath,
									job.AbsoluteArchiveLogFilePath);
						}
						else
						{
							// The job is kept pending when archival fails; the retry-cache handling
							// below runs either way.
							jobManager.AddPending(job);
							queueLog
								.ForContext("queueId", file.QueueId)
								.ForContext("queuePath", file.QueuePath)
								.ForContext("jobId", job.JobId)
								.Information("Archive failed\nFile: {File} => {ArchiveFile}\nLog: {Log} => {ArchiveLog}\nDisposition: {Disposition}\nReason: {Reason}",
									job.AbsoluteFilePath, job.AbsoluteArchiveFilePath, job.AbsoluteLogFilePath,
									job.AbsoluteArchiveLogFilePath, job.Disposition, job.DispositionReason);
						}

						// Handle retry cache based on disposition
						if (job.Disposition == IntakeDisposition.Deferred)
						{
							// Record the deferral so the deferral timeout can be tracked;
							// deferred attempts do not count toward the retry limit.
							IncrementFailedAttemptCount(retryKeyInfo.Key, file, job, isDeferred: true);
						}
						else if (job.Disposition == IntakeDisposition.Error && !job.ArchiveSourceFileOnError)
						{
							// Error with no source-file archival does not archive the source.
							// Keep retrying so a later attempt can archive the source if it succeeds, while
							// expiring retry tracking normally and allowing the file to be processed again if necessary.
							IncrementFailedAttemptCount(retryKeyInfo.Key, file, job, isDeferred: false);
						}
						else if (job.Disposition != IntakeDisposition.ArchivePending)
						{
							// ArchivePending leaves tracking untouched. Any other outcome, including
							// success and an Error that archives its source, removes the entry so the
							// next file with this key starts from zero.
							ClearFailedAttemptCount(retryKeyInfo.Key);
						}
					}
				}
			}
			finally
			{
				// Disposes every queue log created above, also when the run ends with an exception.
				foreach (Logger queueLog in queueLogsById.Values)
					queueLog.Dispose();
			}
		}

		/// <summary>
		/// Processes a file while enforcing retry-limit behavior for previously failed content-hash files.
		/// When retry limit is reached, returns an error job instead of calling the intake processor.
		/// </summary>
		private async Task<IntakeFileJob> ProcessFileWithRetryLimitGuard(IntakeFile file, Logger queueLog, RetryKeyInfo retryKeyInfo)
		{
		// With MaximumSubmissionRetryCount at 3, Error results without source archival take the
		// count to 1, 2 and 3 over three cycles; on the fourth cycle the count is 3 and an error
		// job is built without calling the processor. Deferred entries never take this branch:
		// deferrals are not counted and the check excludes IsDeferred.
		int						failedAttemptCount	= GetFailedAttemptCount(retryKeyInfo.Key);
		FailedFileData?	cachedData;
		IntakeFileJob			job;

			failedAttemptCache.TryGetValue(retryKeyInfo.Key, out cachedData);

			// Standard retry-limit enforcement for non-deferred failures.
			// If this content hash has exhausted retry attempts, return an error job
			// instead of calling the processor (which would retry the same file).
			if (failedAttemptCount >= MaximumSubmissionRetryCount && cachedData != null && !cachedData.IsDeferred)
			{
				job = jobFactory.CreateForError(file, $"Retry limit reached ({MaximumSubmissionRetryCount}).", cachedData?.LastJobId);
				queueLog
					.ForContext("queueId", file.QueueId)
					.ForContext("queuePath", file.QueuePath)
					.ForContext("filePath", file.FilePath)
					.Warning("Submission skipped because retry limit reached\nFile: {File}\nFailedAttempts: {FailedAttempts}\nRetryLimit: {RetryLimit}",
						file.FilePath, failedAttemptCount, MaximumSubmissionRetryCount);
			}
			else
			{
				queueLog
					.ForContext("queueId", file.QueueId)
					.ForContext("queuePath", file.QueuePath)
					.Information("Processing started for file {FilePath}", file.FilePath);

				job = await processor.Process(file);

				queueLog
					.ForContext("queueId", file.QueueId)
					.ForContext("queuePath", file.QueuePath)
					.Information("Processing completed for file {FilePath}\nDisposition: {Disposition}\nReason: {Reason}",
						file.FilePath, file.Disposition, file.DispositionReason);
			}

			return job;
		}

		/// <summary>
		/// Handles timeout situations for retry/deferred files. Logs the timeout, creates an error job,
		/// and submits it for archival so operators see the file disposition and can take appropriate action.
		/// </summary>
		/// <param name="file">The file that reached timeout.</param>
		/// <param name="queueLog">Scoped logger for this queue.</param>
		/// <param name="retryKeyInfo">Retry tracking information to clear after processing.</param>
		/// <param name="deferredData">Current deferral state.</param>
		private async Task HandlingDeferredFile(IntakeFile file, Logger queueLog, RetryKeyInfo retryKeyInfo, FailedFileData deferredData)
		{
		// TotalHours is formatted with F0, so the 60-minute limit reads as "1 hour(s)".
		IntakeFileJob			timedOutJob		= jobFactory.CreateForError(file, 
			                                        $"Deferred file timeout: {DeferredFilesTTL.TotalHours:F0} hour(s) of {deferredData.LastFailureReason}",
													deferredData.LastJobId);

			// Log timeout
			queueLog
				.ForContext("queueId", file.QueueId)
				.ForContext("queuePath", file.QueuePath)
				.ForContext("filePath", file.FilePath)
				.Warning("Deferred file timeout reached\nFile: {File}\nDeferralDuration: {Duration}\nOriginalDeferralReason: {DeferralReason}",
					file.FilePath,
					DateTime.UtcNow - deferredData.DeferralStartTime,
					deferredData.LastFailureReason);

			// Submit timeout error job for archival
			if (await archiver.Process(timedOutJob))
			{
				jobManager.RemovePending(timedOutJob);
				// Tracking is cleared only once the timeout job is archived. If archival fails the
				// entry stays, so the next cycle sees the timeout again and builds another timeout
				// job for the same file.
				ClearFailedAttemptCount(retryKeyInfo.Key);
			}
			else
			{
				jobManager.AddPending(timedOutJob);
			}
		}

		/// <summary>
		/// Determines the retry key for a file, with special handling for access denied and IO errors.
		/// </summary>
		/// <param name="file">The file to compute signature for.</param>
		/// <param name="queueLog">Scoped logger for warnings if file cannot be read.</param>
		/// <returns>Unified discriminated union containing the retry key and tracking type.</returns>
		private RetryKeyInfo GetRetryKey(IntakeFile file, ILogger queueLog)
		{
			try
			{
				// Only IOException and UnauthorizedAccessException fall back to name-based keys;
				// other exceptions are not caught here.
				string		signature		= signatureProvider.Compute(file.AbsoluteFilePath, file.QueueId, file.FolderId);
				return RetryKeyInfo.Content(signature);
			}
			catch (IOException ioEx)
			{
				// IO errors indicate file locked/deleted. Use name-based key so processor can defer gracefully.
				queueLog
					.ForContext("queueId", file.QueueId)
					.ForContext("filePath", file.FilePath)
					.Warning(ioEx, "IO error reading file for signature; file may be locked or deleted. Retry key will track by name");
				// Name-based key: QueueId "Q1", FolderId "F2" and file "a.pdf" give "Q1_F2_a.pdf".
				// Content is ignored, so a different file later saved under the same name in the
				// same folder shares the entry.
				return RetryKeyInfo.IOError($"{file.QueueId}_{file.FolderId}_{file.FileName}");
			}
			catch (UnauthorizedAccessException accessEx)
			{
				// Access denied means we can't read the file. Use name-based retry key;
				// the file is skipped until access is restored.
				queueLog
					.ForContext("queueId", file.QueueId)
					.ForContext("filePath", file.FilePath)
					.Warning(accessEx, "Access denied reading file for signature; check file permissions or network access. File will be deferred");
				// Same format as the IO-error key, so both cases for one file name map to one
				// cache entry.
				return RetryKeyInfo.AccessDenied($"{file.QueueId}_{file.FolderId}_{file.FileName}");
			}
		}

		/// <summary>
		/// Gets the cached failed attempt count for the specified retry key.
		/// </summary>
		private int GetFailedAttemptCount(string retryKey)
			=> failedAttemptCache.TryGetValue(retryKey, out FailedFileData? data) 
				? data.AttemptCount 
				: 0;

		/// <summary>
		/// Increments the failed attempt count for the specified retry key, creating the entry if it doesn't exist.
		/// </summary>
		/// <param name="retryKey">The content hash or name-based key.</param>
		/// <param name="file">The file that failed processing.</param>
		/// <param name="job">The job containing failure details.</param>
		/// <param name="isDeferred">If true, tracks deferral timeout separately from retry limit.</param>
		private void IncrementFailedAttemptCount(string retryKey, IntakeFile file, IntakeFileJob job, bool isDeferred = false)
		{
			// The object read here is the instance the cache holds, so the field updates below
			// take effect at once; the Set at the end re-stores it to restart expiration.
			// DeferralStartTime is written only when the entry is not yet deferred, so repeated
			// deferrals keep the first start time and the timeout counts from the first deferral.
			if (failedAttemptCache.TryGetValue(retryKey, out FailedFileData? data))
			{
				// Increment count for external retries (deferred files do NOT count toward this limit)
				if (!isDeferred)
				{
					data.AttemptCount++;
				}

				// Update file and failure details
				data.FilePath = file.AbsoluteFilePath;
				data.LastFailureTime = DateTime.UtcNow;
				data.LastFailureReason = job.DispositionReason;
				data.LastJobId = job.JobId;

				// Handle deferral state transition logic
				if (isDeferred && !data.IsDeferred)
				{
					// Transition from retryable → deferred
					// DeferralStartTime starts the deferral timeout countdown
					data.DeferralStartTime = DateTime.UtcNow;
				}
				else if (!isDeferred && data.IsDeferred)
				{
					// Transition from deferred → retryable (file is unfrozen/resources available)
					// Clear deferral state and reset retry counter for fresh attempts
					data.DeferralStartTime = null;
					data.AttemptCount = 0;
				}

				// Update cache with new state
				failedAttemptCache.Set(retryKey, data, cacheEntryOptions);
			}
			else
			{
				// Create new entry for first failure (or first deferred)
				FailedFileData newData = new()
				{
					RetryKey = retryKey,
					QueueId = file.QueueId,
					FilePath = file.AbsoluteFilePath,
					AttemptCount = isDeferred ? 0 : 1,  // Deferred files don't count toward retry limit
					FirstFailureTime = DateTime.UtcNow,
					LastFailureTime = DateTime.UtcNow,
					LastFailureReason = job.DispositionReason,
					LastJobId = job.JobId,
					DeferralStartTime = isDeferred ? DateTime.UtcNow : null
				};

				// A first failure starts at 1; a first deferral starts at 0 with its deferral
				// clock set to now.
				failedAttemptCache.Set(retryKey, newData, cacheEntryOptions);
			}
		}

		/// <summary>
		/// Clears the failed attempt count for the specified retry key (file succeeded or timed out).
		/// </summary>
		private void ClearFailedAttemptCount(string retryKey)
			=> failedAttemptCache.Remove(retryKey);

		/// <summary>
		/// Archives a file that was filtered out with an Error disposition.
		/// If archival fails, the job is added to the pending jobs for a later attempt.
		/// </summary>
		/// <param name="file">The file that was filtered out.</param>
		/// <param name="queueLog">Queue logger for tracking.</param>
		private async Task ArchiveErrorFile(IntakeFile file, Logger queueLog)
		{
			// Exceptions are logged and swallowed so one filtered file that cannot be archived
			// does not stop the scan of the remaining files.
			try
			{
				// Create error job for the filtered file
				IntakeFileJob		filteredJob = jobFactory.CreateForError(
					file,
					file.DispositionReason,
					null);

				// Archive the file immediately, or add to pending for retry later
				if (await archiver.Process(filteredJob))
				{
					queueLog
						.ForContext("queueId", file.QueueId)
						.ForContext("filePath", file.FilePath)
						.ForContext("jobId", filteredJob.JobId)
						.Information("File archived immediately\nFile: {File} => {ArchiveFile}\nFilterReason: {Reason}",
							filteredJob.AbsoluteFilePath, filteredJob.AbsoluteArchiveFilePath, file.DispositionReason);
					jobManager.RemovePending(filteredJob);
				}
				else
				{
					queueLog
						.ForContext("queueId", file.QueueId)
						.ForContext("filePath", file.FilePath)
						.ForContext("jobId", filteredJob.JobId)
						.Error("Failed to archive file\nFile: {File}\nFilterReason: {Reason}\nRetry status: Will attempt archival again on next cycle",
							filteredJob.AbsoluteFilePath, file.DispositionReason);
					jobManager.AddPending(filteredJob);
				}
			}
			catch (Exception ex)
			{
				queueLog
					.ForContext("queueId", file.QueueId)
					.ForContext("filePath", file.FilePath)
					.Error(ex, "Exception archiving filtered file | FilterReason: {Reason}", file.DispositionReason);
			}
		}

		#endregion
	}
}
