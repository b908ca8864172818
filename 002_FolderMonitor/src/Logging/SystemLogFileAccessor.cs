/*
 * Gives access to the application's own log files, which sit in a single folder supplied by the
 * local environment rather than in per-queue folders. GetLogFilePath joins a log name to that
 * folder and rejects names that resolve outside it; it ignores the category and retrieval
 * arguments. EnumerateLogs lists the folder's top-level .txt files with no queue information
 * attached.
 */
namespace FolderMonitor.Logging
{
    using FolderMonitor.Logging.Models;
    using FolderMonitor.Platform;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;

    /// <summary>
    /// Provides the methods required to access system log files.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class SystemLogFileAccessor : LogFileAccessorBase, ISystemLogFileAccessor
    {
        private readonly ILocalEnvironment environment;

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemLogFileAccessor"/> class.
        /// </summary>
        /// <param name="environment">
        /// An instance of an object which provides access to operating system
        /// environment information.
        /// </param>
        public SystemLogFileAccessor(ILocalEnvironment environment)
        {
            this.environment = environment ?? throw new ArgumentNullException(nameof(environment));
        }

        /// <inheritdoc/>
        protected override string GetLogFilePath(string logName, string? categoryId = null, bool isRetrievalLog = false)
        {
            string logPath = this.environment.LogPath;
            string filePath = Path.Combine(logPath, logName);
            if (!IsWithinFolder(logPath, filePath))
            {
                throw new ArgumentException("The log name must refer to a file within the log folder.", nameof(logName));
            }

            return filePath;
        }

        /// <summary>
        /// Uses the same containment test as QueueLogFileAccessor: both paths are made absolute, a
        /// trailing separator is added to the folder, and case is ignored. Only files at or below
        /// the log folder pass.
        /// </summary>
        private static bool IsWithinFolder(string folderPath, string filePath)
        {
            string fullFolder = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
            if (!Path.EndsInDirectorySeparator(fullFolder))
            {
                fullFolder += Path.DirectorySeparatorChar;
            }

            return Path.GetFullPath(filePath).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <inheritdoc/>
        public override IEnumerable<LogFileDescriptor> EnumerateLogs()
        {
            string logPath = this.environment.LogPath;

            if (!Directory.Exists(logPath))
            {
                // A missing log folder gives an empty sequence rather than an error.
                yield break;
            }

            IEnumerable<string> files = Directory.EnumerateFiles(logPath, "*.txt", SearchOption.TopDirectoryOnly);
            foreach (string logFile in files)
            {
                // No category is passed, so CategoryId and CategoryName are empty strings.
                yield return new LogFileDescriptor(logFile);
            }
        }
    }
}
