/*
 * Stores pending retrieval jobs as a JSON list in a hidden file inside each queue folder, and lets
 * callers add, remove and list them. Each access takes a named mutex built from the queue id, so
 * all processes on the machine share one lock per queue. AddPending and RemovePending hold that
 * mutex around a whole read-modify-write. ReadIndex and WriteIndex take the same mutex again
 * inside, which works because the owning thread may re-enter a mutex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FolderMonitor.Retrieval.Models;
using Newtonsoft.Json;

namespace FolderMonitor.Retrieval
{
    /// <summary>
    /// Keeps a hidden JSON index of pending downloads in each queue folder. Every read or write of
    /// it holds a named system mutex for that queue, and an update holds it from read to write.
    /// </summary>
    public class RetrievalJobManager : IRetrievalJobManager
    {
        /// <summary>
        /// Name of the index file inside each queue folder. The constructor can replace it, and the
        /// path is combined with the queuePath given on each call.
        /// </summary>
        public const string DefaultFileName = "retrievalJobs.json";

        private readonly string fileName;

        public RetrievalJobManager(string fileName = DefaultFileName) => 
            this.fileName = fileName;

        /// <summary>
        /// Returns a mutex this thread already owns. The caller must call ReleaseMutex and then
        /// dispose it, and the callers here do both through try/finally and using.
        /// </summary>
        private static Mutex LockIndex(string queueId)
        {
            var mutex = new Mutex(false, $@"Global\{queueId}");

            try
            {
                // When the wait ends with AbandonedMutexException, the thread has still been
                // granted ownership, so the caller goes on holding the lock as usual.
                mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // Ignore
            }
            
            return mutex;
        }

        private List<RetrievalFileJob> ReadIndex(string queueId, string queuePath)
        {
            const string namedMutexGroup = "NSFM";
            using var mutex = LockIndex($"{namedMutexGroup}-{queueId}");
            
            try
            {
                var indexFile = Path.Combine(queuePath, fileName);
            
                // A queue that has no index file yet reads as an empty list instead of failing.
                if (!File.Exists(indexFile))
                    return new();
            
                var data = File.ReadAllText(indexFile);
                // An empty or whitespace-only file also counts as no pending jobs.
                return string.IsNullOrWhiteSpace(data) ? new() : JsonConvert.DeserializeObject<List<RetrievalFileJob>>(data);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }

        private void WriteIndex(string queueId, string queuePath, List<RetrievalFileJob> files)
        {
            const string namedMutexGroup = "NSFM";
            using var mutex = LockIndex($"{namedMutexGroup}-{queueId}");

            try
            {
                var indexFile = Path.Combine(queuePath, fileName);
                // The hidden attribute is cleared first so the overwrite is not refused because of
                // it, and it is set again right after the write.
                if (new FileInfo(indexFile).Exists) 
                    File.SetAttributes(indexFile, FileAttributes.Normal);
                File.WriteAllText(indexFile, JsonConvert.SerializeObject(files));
                File.SetAttributes(indexFile, FileAttributes.Hidden);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
        
        public void AddPending(RetrievalFileJob file)
        {
            if (file == null)
                throw new ArgumentNullException(nameof(file));

            // The lock is held from the read to the write, so a change made at the same time is
            // not overwritten; the mutex lets this thread take it again in both.
            using var mutex = LockIndex($"NSFM-{file.QueueId}");

            try
            {
                var fileIndex = ReadIndex(file.QueueId, file.QueuePath);
                // Ids are matched without regard to case, so adding "ABC" when "abc" is already
                // pending leaves the index unchanged and skips the write.
                if (fileIndex.Any(i => string.Equals(i.DocumentId, file.DocumentId, StringComparison.InvariantCultureIgnoreCase)))
                    return;

                fileIndex.Add(file);
                WriteIndex(file.QueueId, file.QueuePath, fileIndex);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
        
        public void RemovePending(RetrievalFileJob file)
        {
            if (file == null)
                throw new ArgumentNullException(nameof(file));
            
            // Held from the read to the write, as in AddPending.
            using var mutex = LockIndex($"NSFM-{file.QueueId}");

            try
            {
                var fileIndex = ReadIndex(file.QueueId, file.QueuePath);
                // SingleOrDefault throws InvalidOperationException if two entries share the id.
                // When nothing matches, the method returns without writing.
                var index = fileIndex.SingleOrDefault(i => string.Equals(i.DocumentId, file.DocumentId, StringComparison.InvariantCultureIgnoreCase));

                if (index == null)
                    return;

                fileIndex.Remove(index);
                WriteIndex(file.QueueId, file.QueuePath, fileIndex);
            }
            finally
            {
                mutex.ReleaseMutex();
            }
        }
        
        /// <summary>
        /// Returns at most downloadCount jobs in stored order, which is insertion order because
        /// AddPending appends. For example, 12 pending jobs with the default of 5 give the first
        /// five. A count of zero or less gives an empty list.
        /// </summary>
        public List<RetrievalFileJob> GetPendingFiles(string queueId, string queuePath, int downloadCount = 5) => 
            ReadIndex(queueId, queuePath).Take(downloadCount).ToList();
    }
}
