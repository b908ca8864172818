/*
 * Reads log files for its subclasses: each subclass decides where a named log lives and how logs
 * are listed. ReadLogText checks the name, gets the path from GetLogFilePath and returns the whole
 * file as text.
 */
using FolderMonitor.Logging.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace FolderMonitor.Logging
{
	public abstract class LogFileAccessorBase : ILogFileAccessor
	{
		protected abstract string GetLogFilePath(string logName, string categoryId = null, bool isRetrievalLog = false);

		public abstract IEnumerable<LogFileDescriptor> EnumerateLogs();

		public Task<string> ReadLogText(string logName, string categoryId = null, bool isRetrievalLog = false)
		{
			if (string.IsNullOrWhiteSpace(logName))
				throw new ArgumentException("Value cannot be null or whitespace.", nameof(logName));

			var path = GetLogFilePath(logName, categoryId, isRetrievalLog);
			if (string.IsNullOrWhiteSpace(path))
				throw new InvalidOperationException("GetLogFilePath did not provide a valid path.");

			if (!File.Exists(path))
				throw new FileNotFoundException("The log file does not exist.", path);

			// FileShare.ReadWrite lets the file open while a logger still holds it for writing.
			using (Stream file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (var reader = new StreamReader(file))
			{
				// The file is read synchronously, so the returned task is already complete.
				return Task.FromResult(reader.ReadToEnd());
			}
		}
	}
}
