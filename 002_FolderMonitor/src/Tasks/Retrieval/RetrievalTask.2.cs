/*
 * For each configured retrieval folder, this checks that the user's queues include the folder's
 * queue, fetches that queue's pending retrieval documents once and turns each document into a
 * download job. Jobs are built again for every override destination path (or once for the root
 * path), and each batch is downloaded in parallel with a capped number of workers. The documents
 * list is shared across a folder's path indexes, while the jobs list is cleared before each index.
 * Each job downloads its files, checks the HTTP statuses, fetches the document fields used for
 * naming and writes every response body to disk.
 */
using FolderMonitor.Common;
using FolderMonitor.Configuration;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Logging;
using FolderMonitor.Retrieval;
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Services;
using FolderMonitor.UserManagement.Models;
using FolderMonitor.Workflow;
using FolderMonitor.Workflow.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FolderMonitor.Tasks.Retrieval
{
    /// <summary>
    /// Runs as a logged task action; Execute is the entry point and ProcessDownload does the
    /// per-job work.
    /// </summary>
    public class RetrievalTask : TaskActionWithLog, IRetrievalTask
    {
        private readonly IWorkflowClient workflowClient;
        /// <summary>
        /// Supplies the retrieval switch, the root path and the list of retrieval folders on every
        /// Execute.
        /// </summary>
        private readonly IRepository<MonitorSettings> monitorSettings;
        /// <summary>
        /// Holds the queues the user can reach, together with their folder trees, which are used
        /// for access checks and subfolder paths.
        /// </summary>
        private readonly IRepository<UserQueues> userQueuesRepository;
        private readonly ILogFactory logFactory;
        /// <summary>
        /// ParallelDownloadCount from here becomes the MaxDegreeOfParallelism for the download
        /// batches.
        /// </summary>
        private readonly ProcessingSettings processingSettings;

        /// <summary>
        /// Each stored dependency is required, and a null one throws ArgumentNullException before
        /// the task can run.
        /// </summary>
        public RetrievalTask(IRepository<MonitorSettings> monitorSettings, IWorkflowClient workflowClient, ILogger systemLog, IRetrievalJobManager jobManager, IRepository<UserQueues> userQueuesRepository, ILogFactory logFactory, ProcessingSettings processingSettings) : base(systemLog)
        {
            this.workflowClient = workflowClient ?? throw new ArgumentNullException(nameof(workflowClient));
            this.monitorSettings = monitorSettings ?? throw new ArgumentNullException(nameof(monitorSettings));
            this.userQueuesRepository = userQueuesRepository ?? throw new ArgumentNullException(nameof(userQueuesRepository));
            this.logFactory = logFactory ?? throw new ArgumentNullException(nameof(logFactory));
            this.processingSettings = processingSettings ?? throw new ArgumentNullException(nameof(processingSettings));
        }

        public override async Task Execute(CancellationToken cancellationToken)
        {
            var config = monitorSettings.Read(new MonitorSettings());

            if (!config.RetrievalEnabledAndConfigured || cancellationToken.IsCancellationRequested)
            {
                SystemLog.Information("Retrieval processing aborted: Monitoring is disabled");
                return;
            }

            try
            {
                // Read once per run and shared by every folder; a null result makes the access
                // check below skip every folder.
                var queues = userQueuesRepository.Read(null);

                foreach (RetrievalFolder retrievalFolder in config.RetrievalFolders)
                {
                    // Indexes OverrideRetrievalPath; with no override paths the do-while body runs
                    // exactly once with index 0.
                    var pathIndex = 0;
                    List<RetrievalDocumentDetails> documents = null;
                    var jobs = new List<RetrievalFileJob>();

                    do
                    {
                        // The queue log gets a path index only when override paths exist and gets
                        // null otherwise.
                        var queueLog = logFactory.CreateQueue(retrievalFolder, retrievalFolder.OverrideRetrievalPath?.Count > 0 ? pathIndex : (int?)null);

                        try
                        {
                            queueLog.ForContext("queueId", retrievalFolder.QueueId).ForContext("queueName", retrievalFolder.QueueName).Verbose("Checking Queue {Queue} for new retrieval files", retrievalFolder.FolderName);

                            // Queue ids match case-insensitively; break leaves the do-while, so no
                            // path index of this folder runs, and the finally below still disposes
                            // the log.
                            if (queues == null || queues.Queues.Any(q => q.Id.Equals(retrievalFolder.QueueId, StringComparison.InvariantCultureIgnoreCase)) == false)
                            {
                                queueLog.ForContext("queueId", retrievalFolder.QueueId).ForContext("queueName", retrievalFolder.QueueName).Information("Skiping Retrieval task for folder {Folder} since user doesn't have access", retrievalFolder.FolderName);
                                break;
                            }

                            try
                            {
                                if (pathIndex == 0)
                                {
                                    // Fetched only on the first path index; later indexes reuse
                                    // the same list, so the service is queried once per folder.
                                    var retrievalDocuments = await workflowClient.GetRetrievalDocuments(retrievalFolder.QueueId);
                                    documents = retrievalDocuments.ToList();
                                    // Drops documents whose files are all "Complete" in any
                                    // casing. Example: [Complete, Pending] is kept, [Complete,
                                    // COMPLETE] is removed, and a document with no files is kept
                                    // because Any() is false.
                                    documents.RemoveAll(x => x.Files.Any() && x.Files.All(y => string.Equals(y.Status, "Complete", StringComparison.InvariantCultureIgnoreCase)));
                                }

                                // Each path index downloads its own jobs only, not those of earlier
                                // indexes again.
                                jobs.Clear();

                                queueLog.ForContext("queueId", retrievalFolder.QueueId).ForContext("queueName", retrievalFolder.QueueName).Information("{Count} Retrieval Document(s) found for download in {QueueName}", documents.Count, retrievalFolder.QueueName);

                                if (documents.Count > 0)
                                {
                                    foreach (var retrievalDocument in documents)
                                    {
                                        // The lookup uses the document's own QueueId; when no
                                        // queue matches, queueFolders is null and folderPath stays
                                        // empty.
                                        var queueFolders = queues.Queues.SingleOrDefault(q => string.Equals(q.Id, retrievalDocument.QueueId, StringComparison.InvariantCultureIgnoreCase))?.FlattenFolders().ToList();
                                        var folderPath = string.Empty;

                                        // With IsFlattenFolders set, folderPath stays empty and
                                        // every file lands directly in the destination.
                                        if (!retrievalFolder.IsFlattenFolders && queueFolders != null)
                                        {
                                            foreach (QueueFolderDescriptor folder in queueFolders)
                                            {
                                                if (folder.Id == retrievalDocument.FolderId)
                                                {
                                                    var folderId = queueFolders.FirstOrDefault(x => x.Id == folder.Id).Id;

                                                    // Walks from the document's folder up to the root,
                                                    // prepending each name with a backslash until
                                                    // ParentId is Guid.Empty. Example: Root > A > B with
                                                    // the document in B gives "B", then "A\B", then
                                                    // "Root\A\B".
                                                    do
                                                    {
                                                        folderPath = string.IsNullOrEmpty(folderPath) ? queueFolders.FirstOrDefault(x => x.Id == folderId)?.FolderName : queueFolders.FirstOrDefault(x => x.Id == folderId)?.FolderName + "\\" + folderPath;
                                                        folderId = queueFolders.FirstOrDefault(x => x.Id == folderId).ParentId;
                                                    }
                                                    while (folderId != Guid.Empty);
                                                }
                                            }
                                        }

                                        // Uses the override path at the current index if any
                                        // exist, otherwise RetrievalRootPath joined with
                                        // FolderName, e.g. "D:\Out" and "Claims" give
                                        // "D:\Out\Claims".
                                        string destination = retrievalFolder?.OverrideRetrievalPath?.Count > 0 ? retrievalFolder?.OverrideRetrievalPath[pathIndex] : Path.Combine(config.RetrievalRootPath, retrievalFolder.FolderName);
                                        if (string.IsNullOrWhiteSpace(retrievalDocument.QueueId))
                                        {
                                            // This changes the shared document object, so later
                                            // path indexes see the filled-in QueueId.
                                            retrievalDocument.QueueId = retrievalFolder.QueueId;
                                        }

                                        jobs.Add(new RetrievalFileJob(retrievalDocument, destination, Path.Combine(folderPath), retrievalDocument.Id));
                                    }

                                    if (jobs.Count > 0)
                                    {
                                        // Blocks until every job in the batch ends; each worker
                                        // waits synchronously on its async download.
                                        // ProcessDownload catches its own exceptions, so one
                                        // failing job does not stop the others.
                                        Parallel.ForEach(jobs, new ParallelOptions { MaxDegreeOfParallelism = processingSettings.ParallelDownloadCount }, job => ProcessDownload(job, retrievalFolder, queueLog).GetAwaiter().GetResult());
                                    }
                                }
                                else
                                {
                                    // With no documents left there is nothing for any later path
                                    // index either, so the folder's loop ends.
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure while fetching or building jobs is logged for this
                                // index only, and the loop moves on to the next path index.
                                queueLog.Error(ex, "An error occurred while processing Queue {QueueName}", retrievalFolder.QueueName);
                            }
                        }
                        finally
                        {
                            // Runs on every exit from the try, including the break statements, so
                            // each index's log is released.
                            queueLog?.Dispose();
                        }

                        pathIndex++;
                    }
                    while (retrievalFolder?.OverrideRetrievalPath?.Count > pathIndex);

                    documents = null;
                }
            }
            catch (Exception e)
            {
                // Reached only by failures outside the per-index handling, such as reading the
                // queues, and this ends the whole run.
                SystemLog.Error(e, "Retrieval processing aborted: Monitoring is disabled");
            }
        }

        /// <summary>
        /// Exceptions are logged and never rethrown, so one job's failure never reaches
        /// Parallel.ForEach.
        /// </summary>
        private async Task ProcessDownload(RetrievalFileJob job, RetrievalFolder retrievalFolder, ILogger queueLog)
        {
            try
            {
                queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).ForContext("documentId", job.DocumentId).Information("Downloading started for the document " + job.DocumentId);

                // JobId is split on ":" into partition key and document id, e.g. "p1:abc" gives
                // "p1" and "abc"; an id without a colon makes index 1 throw, and the catch below
                // logs it.
                string partitionKey = job.JobId.Split(":")[0];
                string retrievalDocumentId = job.JobId.Split(":")[1];
                // Returns one HTTP response per content type, keyed by that type; the false
                // argument separates this call from the referral form.
                var retrievalDownloads = await workflowClient.DownloadRetrievalDocuments(job, false);

                // A NoContent status on any response drops the whole job; the responses are
                // disposed here because the using block below is never reached.
                if (retrievalDownloads.Values.Any(x => x.StatusCode == HttpStatusCode.NoContent))
                {
                    queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).ForContext("documentId", job.DocumentId).Warning("Document with Id " + job.DocumentId + " is not found. Removing the document from the download queue");
                    foreach (var download in retrievalDownloads.Values)
                        download.Dispose();
                    return;
                }

                // Any other non-OK status also writes nothing for this job on this run, and every
                // response is disposed the same way.
                if (retrievalDownloads.Values.Any(x => x.StatusCode != HttpStatusCode.OK))
                {
                    queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).ForContext("documentId", job.DocumentId).Information("Downloading retrieval files for the document " + job.DocumentId + " is not Completed: Process completion is pending");
                    foreach (var download in retrievalDownloads.Values)
                        download.Dispose();
                    return;
                }

                queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).ForContext("documentId", job.DocumentId).Debug("Download Completed for document " + job.DocumentId);

                // Fetched only after every download has returned OK, because the file-name helper
                // needs these fields.
                var workflowFields = await workflowClient.RetrievalDocumentFields(retrievalDocumentId, partitionKey);

                queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).ForContext("documentId", job.DocumentId).Debug("Received fields for document " + job.DocumentId);

                foreach (var item in retrievalDownloads)
                {
                    // The using disposes each response once its file is written, even if writing
                    // throws.
                    using (var response = item.Value)
                    {
                        var contentType = item.Key;
                        var fileName = DownloadFileHelpers.GetFileName(job, contentType, retrievalFolder, workflowFields);
                        // The name is built from the job, content type, folder settings and
                        // fields, placed under the job's folder, trimmed and then passed through
                        // GetUniqueFileName.
                        string filePath = DownloadFileHelpers.GetUniqueFileName(DownloadFileHelpers.TrimFileName(Path.Combine(job.AbsoluteFolderPath, fileName)));

                        var directoryPath = Path.GetDirectoryName(filePath);
                        if (!Directory.Exists(directoryPath))
                        {
                            queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).ForContext("documentId", job.DocumentId).Warning("Directory " + directoryPath + " not Exists. Creating new Directory");
                            // CreateDirectory also creates any missing parent directories of the
                            // path.
                            Directory.CreateDirectory(directoryPath);
                        }

                        // A multipart body is split into parts, and each part goes to its own name
                        // from GetUniqueFileName; any other media type is copied as one stream.
                        if (response.Content.Headers.ContentType.MediaType == "multipart/mixed")
                        {
                            var contents = await response.Content.ReadAsMultipartAsync();
                            foreach (var content in contents.Contents)
                            {
                                using (var result = await content.ReadAsStreamAsync())
                                using (var file = File.Create(DownloadFileHelpers.GetUniqueFileName(filePath)))
                                {
                                    result.CopyTo(file);
                                }
                            }
                        }
                        else
                        {
                            using (var output = File.Create(filePath))
                            using (var input = await response.Content.ReadAsStreamAsync())
                            {
                                input.CopyTo(output);
                            }
                        }
                        queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).ForContext("documentId", job.DocumentId).Debug(Path.GetFileName(filePath) + " saved successfully in disk");
                    }
                }

                queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).ForContext("documentId", job.DocumentId).Information("Downloading completed for the document " + job.DocumentId);
            }
            catch (Exception e)
            {
                queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).ForContext("documentId", job.DocumentId).Error(e, "An error occurred while downloading retrieval files for the document " + job.DocumentId);
            }
        }

        private async Task ProcessReferralDownload(RetrievalFileJob job, RetrievalFolder retrievalFolder, ILogger queueLog)
        {
            try
            {
                queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).Information("Downloading started for the referral " + job.JobId);

                var retrievalDownloads = await workflowClient.DownloadRetrievalDocuments(job, true);

                if (retrievalDownloads.Values.Any(x => x.StatusCode == HttpStatusCode.NoContent))
                {
                    queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).Warning("Document for referral " + job.JobId + " is not found. Removing the document from the download queue");
                    foreach (var download in retrievalDownloads.Values)
                        download.Dispose();
                    return;
                }

                if (retrievalDownloads.Values.Any(x => x.StatusCode != HttpStatusCode.OK))
                {
                    queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).Information("Downloading retrieval files for the  " + job.JobId + " is not Completed: Process completion is pending");
                    foreach (var download in retrievalDownloads.Values)
                        download.Dispose();
                    return;
                }

                queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).Debug("Download Completed for referral " + job.JobId);

                foreach (var item in retrievalDownloads)
                {
                    using (var response = item.Value)
                    {
                        string filePath = GetPathInsideFolder(job.AbsoluteFolderPath, response.Content.Headers.ContentDisposition.FileName);

                        string directoryPath = Path.GetDirectoryName(filePath);
                        if (!Directory.Exists(directoryPath))
                        {
                            queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).Warning("Directory " + directoryPath + " not Exists. Creating new Directory");
                            Directory.CreateDirectory(directoryPath);
                        }

                        using (var output = File.Create(filePath))
                        using (var input = await response.Content.ReadAsStreamAsync())
                        {
                            input.CopyTo(output);
                        }

                        queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).Debug(Path.GetFileName(filePath) + " saved successfully in disk");
                    }
                }

                queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).Information("Downloading completed for the referral " + job.JobId);
            }
            catch (Exception e)
            {
                queueLog.ForContext("queueId", job.QueueId).ForContext("jobId", job.JobId).Error(e, "An error occurred while downloading retrieval files for the referral " + job.JobId);
            }
        }

        /// <summary>
        /// Resolves fileName against folderPath and returns the full path, or throws
        /// InvalidOperationException when the result is not under that folder; an empty folderPath
        /// means the current directory.
        /// </summary>
        private static string GetPathInsideFolder(string folderPath, string fileName)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // The trailing separator stops a sibling with a shared prefix from passing, so with
            // base "C:\out" the path "C:\outside\x" fails the "C:\out\" check.
            var baseWithSeparator = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;

            // The comparison ignores case. Example: base "C:\out" with "..\x.txt" resolves to
            // "C:\x.txt", which does not start with "C:\out\", so it throws; a rooted fileName
            // replaces the base in Path.Combine and is checked the same way.
            if (!fullPath.StartsWith(baseWithSeparator, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("File name " + fileName + " resolves outside the folder " + basePath);
            }

            return fullPath;
        }
    }
}
