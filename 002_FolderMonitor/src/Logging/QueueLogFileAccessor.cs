/*
 * Locates and reads the per-queue log files kept in a [Logs] folder under each intake or retrieval
 * queue folder. Intake queues live under the settings' RootPath and retrieval queues under
 * RetrievalRootPath. GetLogFilePath turns a log name plus queue id into a path and refuses names
 * that resolve outside that queue's log folder. EnumerateLogs and EnumerateRetrievalLogs list the
 * top-level .txt files of every configured queue, and ReadRetrievalLogText returns one retrieval
 * log's text.
 */
namespace FolderMonitor.Logging
{
    using FolderMonitor.Configuration.Models;
    using FolderMonitor.Data;
    using FolderMonitor.Intake.Models;
    using FolderMonitor.Logging.Models;
    using FolderMonitor.Retrieval.Models;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Provides the methods required to access queue log files.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class QueueLogFileAccessor : LogFileAccessorBase, IQueueLogFileAccessor
    {
        private readonly IRepository<MonitorSettings> monitorSettingsRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueLogFileAccessor"/> class.
        /// </summary>
        /// <param name="monitorSettingsRepository">
        /// A repository for reading and writing the monitor settings.
        /// </param>
        public QueueLogFileAccessor(IRepository<MonitorSettings> monitorSettingsRepository)
        {
            this.monitorSettingsRepository = monitorSettingsRepository ?? throw new ArgumentNullException(nameof(monitorSettingsRepository));
        }

        /// <summary>
        /// This [Logs] directory is the one FolderStateManager skips when marking orphaned
        /// subfolders. Example: RootPath D:\Intake with folder name Q1 gives D:\Intake\Q1\[Logs].
        /// </summary>
        private static string GetLogPath(MonitorSettings settings, MonitoredFolder folder)
        {
            string rootPath = folder is RetrievalFolder ? settings.RetrievalRootPath : settings.RootPath;
            return Path.Combine(rootPath, folder.FolderName, "[Logs]");
        }

        /// <summary>
        /// Both paths are made absolute, which resolves any .. segments. The folder gets a trailing
        /// separator before the prefix test, so D:\Q1\[Logs]2\a.txt is not taken as inside
        /// D:\Q1\[Logs]. An empty folder path stands for the current directory, and case is
        /// ignored.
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
        protected override string GetLogFilePath(string logName, string categoryId = null, bool isRetrievalLog = false)
        {
            if (string.IsNullOrWhiteSpace(logName))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(logName));
            }

            // Although the parameter is optional, a queue id is required, because it selects which
            // queue's log folder is used.
            if (string.IsNullOrWhiteSpace(categoryId))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(categoryId));
            }

            MonitorSettings monitorSettings = this.monitorSettingsRepository.Read(new MonitorSettings());

            // The retrieval flag picks which folder list to search. The id is matched ignoring
            // case, and the first match wins.
            MonitoredFolder? folder = isRetrievalLog
                ? monitorSettings.RetrievalFolders.FirstOrDefault(f => string.Equals(f.QueueId, categoryId, StringComparison.OrdinalIgnoreCase))
                : monitorSettings.IntakeFolders.FirstOrDefault(f => string.Equals(f.QueueId, categoryId, StringComparison.OrdinalIgnoreCase));
            if (folder == null)
            {
                throw new ArgumentException("The queue identified by categoryId does not exist.", nameof(categoryId));
            }

            string logPath = GetLogPath(monitorSettings, folder);
            string filePath = Path.Combine(logPath, logName);
            // Example: logName ..\..\x.txt resolves two levels above the [Logs] folder and is
            // rejected. A rooted logName replaces logPath entirely in Path.Combine, so it is
            // rejected unless it points inside the log folder.
            if (!IsWithinFolder(logPath, filePath))
            {
                throw new ArgumentException("The log name must refer to a file within the log folder.", nameof(logName));
            }

            return filePath;
        }

        /// <inheritdoc/>
        public override IEnumerable<LogFileDescriptor> EnumerateLogs()
        {
            // As an iterator, this runs nothing until enumeration starts, and the settings are
            // read at that point. No queues are listed when RootPath is empty, and a queue without
            // a [Logs] folder contributes nothing.
            MonitorSettings settings = this.monitorSettingsRepository.Read(new MonitorSettings());

            if (!string.IsNullOrEmpty(settings.RootPath))
            {
                foreach (IntakeFolder folder in settings.IntakeFolders)
                {
                    string logPath = GetLogPath(settings, folder);
                    if (Directory.Exists(logPath))
                    {
                        IEnumerable<string> files = Directory.EnumerateFiles(logPath, "*.txt", SearchOption.TopDirectoryOnly);
                        foreach (string logFile in files)
                        {
                            // LogFileDescriptor checks that the file exists, so a log deleted
                            // between listing and this call throws FileNotFoundException during
                            // enumeration.
                            yield return new LogFileDescriptor(logFile, folder.QueueId, folder.QueueName);
                        }
                    }
                }
            }
        }

        /// <inheritdoc/>
        public IEnumerable<LogFileDescriptor> EnumerateRetrievalLogs()
        {
            MonitorSettings settings = this.monitorSettingsRepository.Read(new MonitorSettings());

            if (!string.IsNullOrEmpty(settings.RetrievalRootPath))
            {
                foreach (RetrievalFolder folder in settings.RetrievalFolders)
                {
                    string logPath = GetLogPath(settings, folder);
                    if (Directory.Exists(logPath))
                    {
                        IEnumerable<string> files = Directory.EnumerateFiles(logPath, "*.txt", SearchOption.TopDirectoryOnly);
                        foreach (string logFile in files)
                        {
                            yield return new LogFileDescriptor(logFile, folder.QueueId, folder.QueueName);
                        }
                    }
                }
            }
        }

        /// <inheritdoc/>
        public Task<string> ReadRetrievalLogText(string logName, string? categoryId = null)
        {
            if (string.IsNullOrWhiteSpace(logName))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(logName));
            }

            // Blank or unknown queue ids, and names that escape the log folder, throw
            // ArgumentException from this call.
            string filePath = this.GetLogFilePath(logName, categoryId, true);
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new InvalidOperationException("GetLogFilePath did not provide a valid path.");
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("The log file does not exist.", filePath);
            }

            using Stream fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using StreamReader fileReader = new StreamReader(fileStream);
            // The file was opened with FileShare.ReadWrite, so a log another process still holds
            // open for writing can be read. The read is synchronous, and the text is returned in
            // an already completed task.
            return Task.FromResult(fileReader.ReadToEnd());
        }
    }
}
