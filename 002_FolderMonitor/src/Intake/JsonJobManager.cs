using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Intake.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace FolderMonitor.Intake
{
    /// <summary>
    /// Pending job index backed by a JSON file within the file's watched folder.
    /// Index file access is guarded by a named mutex per queue.
    /// </summary>
    public class JsonJobManager : IJobManager
    {
        /// <summary>
        /// Default job index file name, stored alongside the watched files.
        /// </summary>
        public const string DefaultFileName = "jobs.json";

        #region Dependencies

            /// <summary>
            /// Gets the monitor settings repository
            /// </summary>
            private readonly IRepository<MonitorSettings> settingsRepository;

            private readonly string fileName;

        #endregion
        #region Constructor

            public JsonJobManager(IRepository<MonitorSettings> settingsRepository, string fileName = DefaultFileName)
            {
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    throw new ArgumentException("Value cannot be null or whitespace.", nameof(fileName));
                }

                this.settingsRepository = settingsRepository ?? throw new ArgumentNullException(nameof(settingsRepository));
                this.fileName = fileName;
            }

        #endregion
        #region Methods

            /// <summary>
            /// Returns the mutex already owned. An abandoned mutex still passes ownership to this
            /// caller, so the exception is swallowed and the caller must still release it.
            /// </summary>
            private static Mutex LockIndex(string queueId)
            {
                // The "Global\" prefix shares one lock per queue id across all sessions on the
                // machine, not just this process.
                var mutex = new Mutex(false, "Global\\" + queueId);

                try
                {
                    mutex.WaitOne();
                }
                catch (AbandonedMutexException)
                {
                }

                return mutex;
            }

            private List<IntakeFileJob> ReadIndex(string queueId, string queuePath)
            {
                // Each read and each write takes and releases the lock on its own; AddPending and
                // RemovePending also hold it around both.
                using (var mutex = LockIndex($"PRIDATIA-{queueId}"))
                {
                    try
                    {
                        string queueIndexFile = Path.Combine(queuePath, fileName);

                        if (!File.Exists(queueIndexFile))
                        {
                            return new List<IntakeFileJob>();
                        }

                        string fileContents = File.ReadAllText(queueIndexFile);

                        // An empty or whitespace index file reads as an empty list, the same as a
                        // missing one.
                        return string.IsNullOrWhiteSpace(fileContents) ? new List<IntakeFileJob>() : JsonConvert.DeserializeObject<List<IntakeFileJob>>(fileContents);
                    }
                    finally
                    {
                        //Release the Mutex.
                        mutex.ReleaseMutex();
                    }
                }
            }

            private void WriteIndex(string queueId, string queuePath, List<IntakeFileJob> files)
            {
                using (var mutex = LockIndex($"PRIDATIA-{queueId}"))
                {
                    try
                    {
                        string queueIndexFile = Path.Combine(queuePath, fileName);
                        // The whole list is written back, replacing the index file's previous
                        // contents.
                        string fileContents = JsonConvert.SerializeObject(files);

                        File.WriteAllText(queueIndexFile, fileContents);
                    }
                    finally
                    {
                        //Release the Mutex.
                        mutex.ReleaseMutex();
                    }
                }
            }

            /// <summary>
            /// Record the file as pending processing
            /// </summary>
            /// <param name="file">File metadata to record</param>
            public void AddPending(IntakeFileJob file)
            {
                if (file == null)
                {
                    throw new ArgumentNullException(nameof(file));
                }

                // The lock is held from the read to the write, so a change made at the same time
                // is not overwritten; the mutex lets this thread take it again in both.
                using (var mutex = LockIndex($"PRIDATIA-{file.QueueId}"))
                {
                    try
                    {
                        var pendingFiles = ReadIndex(file.QueueId, file.QueuePath);

                        // Entries are keyed by FilePath relative to the queue, compared
                        // case-insensitively. "Docs\A.pdf" and "docs\a.pdf" count as one entry, so adding
                        // a duplicate does nothing.
                        if (pendingFiles.Any(i => string.Equals(i.FilePath, file.FilePath, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            // Item is already pending
                            return;
                        }

                        pendingFiles.Add(file);

                        WriteIndex(file.QueueId, file.QueuePath, pendingFiles);
                    }
                    finally
                    {
                        //Release the Mutex.
                        mutex.ReleaseMutex();
                    }
                }
            }

            /// <summary>
            /// Remove the file from the pending files collection.
            /// </summary>
            /// <param name="file">File metadata to remove</param>
            public void RemovePending(IntakeFileJob file)
            {
                if (file == null)
                {
                    throw new ArgumentNullException(nameof(file));
                }

                // Held from the read to the write, as in AddPending.
                using (var mutex = LockIndex($"PRIDATIA-{file.QueueId}"))
                {
                    try
                    {
                        var pendingFiles = ReadIndex(file.QueueId, file.QueuePath);
                        // SingleOrDefault throws if the index holds more than one entry for the same path.
                        // AddPending only adds a path that is not already present.
                        var item = pendingFiles.SingleOrDefault(i => string.Equals(i.FilePath, file.FilePath, StringComparison.InvariantCultureIgnoreCase));

                        if (item == null)
                        {
                            // Nothing to remove 
                            return;
                        }

                        pendingFiles.Remove(item);

                        WriteIndex(file.QueueId, file.QueuePath, pendingFiles);
                    }
                    finally
                    {
                        //Release the Mutex.
                        mutex.ReleaseMutex();
                    }
                }
            }

            /// <summary>
            /// Determines whether a file already has a pending job.
            /// </summary>
            /// <param name="file">File to evaluate.</param>
            /// <returns>True when a pending job exists for the file.</returns>
            public bool CheckPending(IntakeFile file)
            {
                if (file == null)
                {
                    throw new ArgumentNullException(nameof(file));
                }

                var pendingFiles = ReadIndex(file.QueueId, file.QueuePath);

                return pendingFiles.Any(i => string.Equals(i.FilePath, file.FilePath, StringComparison.InvariantCultureIgnoreCase));
            }

            /// <summary>
            /// List all metadata files pending processing.
            /// </summary>
            /// <param name="folder">Folder to process</param>
            /// <returns>List of file definitions from the queue.</returns>
            public IEnumerable<IntakeFileJob> EnumeratePending(IntakeFolder folder)
            {
                if (folder == null)
                {
                    throw new ArgumentNullException(nameof(folder));
                }

                // When the monitor is disabled or not configured, this returns an empty sequence
                // without touching the index or the mutex.
                MonitorSettings settings = settingsRepository.Read(new MonitorSettings());

                if (!settings.EnabledAndConfigured)
                {
                    return Array.Empty<IntakeFileJob>();
                }

                // The index is read from RootPath plus the folder name.
                string folderPath = Path.Combine(settings.RootPath, folder.FolderName);

                return ReadIndex(folder.QueueId, folderPath);
            }

        #endregion
    }
}
