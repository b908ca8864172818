/*
 * Stores each queue's pending retrieval jobs as a hidden JSON list in the queue's folder, and
 * guards every read and write of that list with a machine-wide named mutex built from the queue
 * id. AddPending and RemovePending each hold the mutex across a whole read-modify-write. The
 * nested ReadIndex and WriteIndex calls take the same mutex again on the same thread, so no other
 * process can write between the read and the write. Jobs are matched by DocumentId, ignoring case,
 * and GetPendingFiles returns the earliest entries in the order they were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using FolderMonitor.Retrieval.Models;
using Newtonsoft.Json;

namespace FolderMonitor.Retrieval {
    /// <summary>
    /// Keeps a per-queue index of pending retrieval jobs
    /// </summary>
    public class RetrievalJobManager : IRetrievalJobManager {

        #region ctor

        public const string DefaultFileName = "retrievalJobs.json";
        /// <summary>
        /// Name of the index file, joined with each call's queue path, so one manager instance can
        /// serve many queue folders.
        /// </summary>
        private readonly string fileName;

        public RetrievalJobManager(string fileName = DefaultFileName) {
            this.fileName = fileName;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Blocks with no timeout until this thread owns the named mutex; the caller must call
        /// ReleaseMutex and also dispose the returned object.
        /// </summary>
        static Mutex LockIndex(string queueId) {
            // define our lock name
            #pragma warning disable CA1416
            var lockName = "Global\\" + queueId;

            // The "Global\" prefix puts the name in the machine-wide namespace, so processes in
            // other sessions share the same lock.
            var m = new Mutex(false, lockName);
            try {
                m.WaitOne();
            } catch (AbandonedMutexException) {
                // if the mutex was abandoned in another process, it will raise an exception but we still get the lock 
            }

            #pragma warning restore CA1416
            return m;
        }

        private List<RetrievalFileJob> ReadIndex(string queueId, string queuePath) {
            using (var m = LockIndex("NSFM-" + queueId)) {
                try {
                    string files = Path.Combine(queuePath, fileName);

                    // A missing index file and a blank one both mean the queue has no pending
                    // jobs.
                    if(!File.Exists(files))
                        return new List<RetrievalFileJob>();

                    string existingJson = File.ReadAllText(files);
                    if(string.IsNullOrWhiteSpace(existingJson))
                        return new List<RetrievalFileJob>();

                    return JsonConvert.DeserializeObject<List<RetrievalFileJob>>(existingJson);
                } finally {
                    // Ownership is released explicitly because disposing the handle does not
                    // release it.
                    m.ReleaseMutex();
                }
            }
        }

        private void WriteIndex(string queueId, string queuePath, List<RetrievalFileJob> files) {
            using (var m = LockIndex("NSFM-" + queueId)) {
                try {
                    string indexFile = Path.Combine(queuePath, fileName);

                    var fileInfo = new FileInfo(indexFile);
                    // File.WriteAllText cannot overwrite a hidden file on Windows, so the
                    // attribute is cleared first and set again after writing.
                    if(fileInfo.Exists) {
                        File.SetAttributes(indexFile, FileAttributes.Normal);
                    }

                    File.WriteAllText(indexFile, JsonConvert.SerializeObject(files));
                    File.SetAttributes(indexFile, FileAttributes.Hidden);
                } finally {
                    m.ReleaseMutex();
                }
            }
        }

        public void AddPending(RetrievalFileJob file) {
            if(file == null)
                throw new ArgumentNullException(nameof(file));

            // hold the lock from the read to the write; this thread takes it again in both
            using (var m = LockIndex("NSFM-" + file.QueueId)) {
                try {
                    // grab files
                    var files = ReadIndex(file.QueueId, file.QueuePath);

                    // see if it exists, and if it does do nothing
                    if(files.Any((i) => string.Equals(i.DocumentId, file.DocumentId, StringComparison.InvariantCultureIgnoreCase)))
                        return;

                    // otherwise, update
                    files.Add(file);

                    // write changes
                    WriteIndex(file.QueueId, file.QueuePath, files);
                } finally {
                    m.ReleaseMutex();
                }
            }
        }

        public void RemovePending(RetrievalFileJob file) {
            if(file == null)
                throw new ArgumentNullException(nameof(file));

            // hold the lock from the read to the write, as in AddPending
            using (var m = LockIndex("NSFM-" + file.QueueId)) {
                try {
                    // grab files
                    var files = ReadIndex(file.QueueId, file.QueuePath);

                    // AddPending never stores two jobs with the same DocumentId, so
                    // SingleOrDefault finds at most one match here.
                    var exists = files.SingleOrDefault((i) => string.Equals(i.DocumentId, file.DocumentId, StringComparison.InvariantCultureIgnoreCase));

                    // Removing a job that is not in the index leaves the file untouched.
                    if(exists == null)
                        return;

                    files.Remove(exists);

                    // write changes
                    WriteIndex(file.QueueId, file.QueuePath, files);
                } finally {
                    m.ReleaseMutex();
                }
            }
        }

        public List<RetrievalFileJob> GetPendingFiles(string queueId, string queuePath, int downloadCount = 5) {
            var files = ReadIndex(queueId, queuePath);

            // With downloadCount 5 and eight jobs indexed, the first five added are returned. The
            // lock is held only while loading, so the index may change right after this returns.
            return files.Take(downloadCount).ToList();
        }

        #endregion
    }
}
