/*
 * Reads and lists the system logs in the local environment's log directory. These logs have no
 * category, so categoryId and isRetrievalLog are ignored.
 */
using FolderMonitor.Logging.Models;
using FolderMonitor.Platform;
using System;
using System.Collections.Generic;
using System.IO;

namespace FolderMonitor.Logging
{
	public class SystemLogFileAccessor : LogFileAccessorBase, ISystemLogFileAccessor
	{
		private readonly ILocalEnvironment environment;

		public SystemLogFileAccessor(ILocalEnvironment environment)
		{
			this.environment = environment ?? throw new ArgumentNullException(nameof(environment));
		}

		protected override string GetLogFilePath(string logName, string categoryId = null, bool isRetrievalLog = false)
		{
			return Path.Combine(environment.LogPath, logName);
		}

		public override IEnumerable<LogFileDescriptor> EnumerateLogs()
		{
			var logPath = environment.LogPath;

			// A missing log directory gives an empty sequence instead of throwing.
			if (!Directory.Exists(logPath))
				yield break;

			// Only top-level .txt files are listed, and each is described without a category.
			var logFiles = Directory.EnumerateFiles(logPath, "*.txt", SearchOption.TopDirectoryOnly);

			foreach (var logFile in logFiles)
			{
				yield return new LogFileDescriptor(logFile);
			}
		}
	}
}
