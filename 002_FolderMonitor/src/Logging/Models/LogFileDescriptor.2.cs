/*
 * Describes one existing log file: its path, an optional category id and name (empty strings when
 * not given), and its last write time as read at construction.
 */
using System;
using System.IO;

namespace FolderMonitor.Logging.Models
{
	public class LogFileDescriptor
	{
		public LogFileDescriptor(string path, string categoryId = null, string categoryName = null)
		{
			if (string.IsNullOrWhiteSpace(path))
				throw new ArgumentException("Value cannot be null or whitespace.", nameof(path));

			// The file must exist at construction; a file deleted between listing and this check
			// throws.
			if (!File.Exists(path))
				throw new FileNotFoundException("The log file does not exist.", path);

			Path = path;
			CategoryName = categoryName ?? string.Empty;
			CategoryId = categoryId ?? string.Empty;

			// This is a one-time snapshot in local time and does not update later.
			LastModified = File.GetLastWriteTime(path);
		}

		public string CategoryName { get; }

		public string CategoryId { get; }

		public string Path { get; }

		public DateTime LastModified { get; }
	}
}
