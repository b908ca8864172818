/*
 * Finds and reads the log files of intake and retrieval queues. Each queue keeps its logs in a
 * "[Logs]" folder named under its FolderName, beneath either the intake root or the retrieval
 * root. Settings are read from the repository again on every call. The listing methods are lazy
 * iterators, so nothing is read until they are enumerated. Reading maps categoryId to a configured
 * queue and requires the name to stay inside that queue's log folder before the file is opened.
 */
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Logging.Models;
using FolderMonitor.Retrieval.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FolderMonitor.Logging
{
	public class QueueLogFileAccessor : LogFileAccessorBase, IQueueLogFileAccessor
	{
		private readonly IRepository<MonitorSettings> monitorSettingsRepository;

		public QueueLogFileAccessor(IRepository<MonitorSettings> monitorSettingsRepository)
		{
			this.monitorSettingsRepository = monitorSettingsRepository ?? throw new ArgumentNullException(nameof(monitorSettingsRepository));
		}

		private static string GetLogPath(MonitorSettings settings, MonitoredFolder folder)
		{
			// Retrieval folders always use the retrieval root here; override paths are not
			// considered.
			var rootPath = folder is RetrievalFolder
				? settings.RetrievalRootPath
				: settings.RootPath;

			var logPath = Path.Combine(rootPath, folder.FolderName, "[Logs]");

			return logPath;
		}

		protected override string GetLogFilePath(string logName, string categoryId = null, bool isRetrievalLog = false)
		{
			if (string.IsNullOrWhiteSpace(logName))
				throw new ArgumentException("Value cannot be null or whitespace.", nameof(logName));

			// categoryId is required here even though the base signature makes it optional.
			if (string.IsNullOrWhiteSpace(categoryId))
				throw new ArgumentException("Value cannot be null or whitespace.", nameof(categoryId));

			var settings = monitorSettingsRepository.Read(new MonitorSettings());

			MonitoredFolder folder;
			// isRetrievalLog picks which list is searched. Queue ids match ignoring case, and the
			// first match wins.
			if (isRetrievalLog)
			{
				folder = settings.RetrievalFolders.FirstOrDefault(f => string.Equals(f.QueueId, categoryId, StringComparison.OrdinalIgnoreCase));
			}
			else
			{
				folder = settings.IntakeFolders.FirstOrDefault(f => string.Equals(f.QueueId, categoryId, StringComparison.OrdinalIgnoreCase));
			}

			if (folder == null)
				throw new ArgumentException("The queue identified by categoryId does not exist.", nameof(categoryId));

			var logPath = Path.Combine(GetLogPath(settings, folder), logName);
			// A rooted name or ".." segments would leave the log folder, so the resolved path must
			// stay beneath it.
			if (!Path.GetFullPath(logPath).StartsWith(Path.GetFullPath(GetLogPath(settings, folder)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("The log name must refer to a file within the log folder.", nameof(logName));

			return logPath;
		}

		/// <summary>
		/// Lists intake queues only, and only when the intake root is set. Folders without a log
		/// directory are skipped, and only top-level .txt files are returned.
		/// </summary>
		public override IEnumerable<LogFileDescriptor> EnumerateLogs()
		{
			var settings = monitorSettingsRepository.Read(new MonitorSettings());

			if (!string.IsNullOrEmpty(settings.RootPath))
			{
				foreach (var folder in settings.IntakeFolders)
				{
					var logPath = GetLogPath(settings, folder);

					if (Directory.Exists(logPath))
					{
						var logFiles = Directory.EnumerateFiles(logPath, "*.txt", SearchOption.TopDirectoryOnly);

						foreach (var logFile in logFiles)
						{
							yield return new LogFileDescriptor(logFile, folder.QueueId, folder.QueueName);
						}
					}
				}
			}
		}

		/// <summary>
		/// Does the same as EnumerateLogs, but for retrieval folders under the retrieval root.
		/// </summary>
		public IEnumerable<LogFileDescriptor> EnumerateRetrievalLogs()
		{
			var settings = monitorSettingsRepository.Read(new MonitorSettings());

			if (!string.IsNullOrEmpty(settings.RetrievalRootPath))
			{
				foreach (var folder in settings.RetrievalFolders)
				{
					var logPath = GetLogPath(settings, folder);

					if (Directory.Exists(logPath))
					{
						var logFiles = Directory.EnumerateFiles(logPath, "*.txt", SearchOption.TopDirectoryOnly);

						foreach (var logFile in logFiles)
						{
							yield return new LogFileDescriptor(logFile, folder.QueueId, folder.QueueName);
						}
					}
				}
			}
		}

		/// <summary>
		/// Repeats the steps of ReadLogText with isRetrievalLog fixed to true, so categoryId must
		/// name a retrieval queue.
		/// </summary>
		public Task<string> ReadRetrievalLogText(string logName, string categoryId = null)
		{
			if (string.IsNullOrWhiteSpace(logName))
				throw new ArgumentException("Value cannot be null or whitespace.", nameof(logName));

			var path = GetLogFilePath(logName, categoryId, isRetrievalLog: true);
			if (string.IsNullOrWhiteSpace(path))
				throw new InvalidOperationException("GetLogFilePath did not provide a valid path.");

			if (!File.Exists(path))
				throw new FileNotFoundException("The log file does not exist.", path);

			using (Stream file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (var reader = new StreamReader(file))
			{
				return Task.FromResult(reader.ReadToEnd());
			}
		}
	}
}
