/*
 * Downloads documents from workflow queues into local retrieval folders. Execute reads the monitor
 * settings and stops when retrieval is not enabled and configured or cancellation was requested.
 * It then makes one pass per override path for each configured retrieval folder, or a single pass
 * when there are none. Each pass checks that the user has the queue, asks the workflow client for
 * documents not yet fully complete, works out each document's target folder and virtual subfolder,
 * and hands the resulting jobs to ProcessDownload in parallel. ProcessDownload fetches the files
 * and the document fields, names each file and writes it to disk, while IsWithinFolder keeps both
 * the subfolder and the final file path under the target folder.
 */
using System.Linq;
using System.Text;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Logging;
using FolderMonitor.Retrieval;
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Services;
using FolderMonitor.Workflow;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FolderMonitor.Tasks.Retrieval
{
    public class RetrievalTask : TaskActionWithLog, IRetrievalTask
    {
        /// <summary>
        /// Response header carrying the document type, which is read base64-decoded and passed to
        /// file naming.
        /// </summary>
        const string NEXTSTEPDOCUMENTTYPEHEADER = "X-NEXTSTEP-DocumentType";

        private readonly IWorkflowClient workflowClient;
        private readonly IRepository<MonitorSettings> monitorSettings;
        private readonly IRepository<UserQueues> userQueuesRepository;
        private readonly ILogFactory logFactory;
        /// <summary>
        /// Supplies ParallelDownloadCount, the cap on concurrent downloads within one folder pass.
        /// </summary>
        private readonly ProcessingSettings processingSettings;

        public RetrievalTask
        (
            IRepository<MonitorSettings> monitorSettings,
            IWorkflowClient workflowClient,
            ILogger systemLog,
            IRetrievalJobManager jobManager,
            IRepository<UserQueues> userQueuesRepository,
            ILogFactory logFactory,
            ProcessingSettings processingSettings
        ) : base(systemLog)
        {
            this.workflowClient = workflowClient ?? throw new ArgumentNullException(nameof(workflowClient));
            this.monitorSettings = monitorSettings ?? throw new ArgumentNullException(nameof(monitorSettings));
            this.userQueuesRepository = userQueuesRepository ?? throw new ArgumentNullException(nameof(userQueuesRepository));
            this.logFactory = logFactory ?? throw new ArgumentNullException(nameof(logFactory));
            this.processingSettings = processingSettings ?? throw new ArgumentNullException(nameof(processingSettings));
        }

        public override async Task Execute(CancellationToken cancellationToken)
        {
            var settings = monitorSettings.Read(new MonitorSettings());

            // Cancellation is checked only here; neither the folder loops nor the parallel
            // downloads observe the token.
            if (!settings.RetrievalEnabledAndConfigured || cancellationToken.IsCancellationRequested)
            {
                SystemLog.Information("Retrieval processing aborted: Monitoring is disabled");
                return;
            }

            try
            {
                // Read once per run for the access check below. A null result makes that check's
                // comparison null rather than false, so every folder is then processed.
                var queueRepository = userQueuesRepository.Read();

                foreach (var retrievalFolder in settings.RetrievalFolders)
                {
                    // Runs Math.Max(overrideCount, 1) times. With three override paths there are
                    // passes 0, 1 and 2, each writing to its own path; with none there is one pass
                    // to the root path.
                    for (int folderIndex = 0;
                        folderIndex < Math.Max(retrievalFolder.OverrideRetrievalPath?.Count ?? 0, 1);
                        folderIndex++)
                    {
                        // The folder index goes to the log factory only when overrides exist,
                        // otherwise null; the logger is disposed when this pass ends.
                        using var queueLog = logFactory.CreateQueue(retrievalFolder, (retrievalFolder.OverrideRetrievalPath?.Count ?? 0) > 0 ? folderIndex : null) as Serilog.Core.Logger;
                        {
                            queueLog.ForContext("queueId", retrievalFolder.QueueId)
                                .ForContext("queueName", retrievalFolder.QueueName)
                                .Verbose("Checking Queue {Queue} for new retrieval files", retrievalFolder.FolderName);

                            // Queue ids are compared case-insensitively, and continue moves to the
                            // next pass, not the next folder.
                            if (queueRepository?.Queues.Any(x => x.Id.Equals(retrievalFolder.QueueId, StringComparison.InvariantCultureIgnoreCase)) == false)
                            {
                                queueLog.ForContext("queueId", retrievalFolder.QueueId)
                                    .ForContext("queueName", retrievalFolder.QueueName)
                                    .Information("Skiping Retrieval task for folder {Folder} since user doesn't have access", retrievalFolder.FolderName);
                                continue;
                            }

                            try
                            {
                                var retrievalDocumentsDetails = (await workflowClient.GetRetrievalDocuments(retrievalFolder.QueueId)).ToList();
                                // Drops documents whose files all have status Complete in any
                                // letter case; a document with an empty Files list also satisfies
                                // All and is dropped.
                                retrievalDocumentsDetails.RemoveAll(x => x.Files.All(y => string.Equals(y.Status, "Complete", StringComparison.InvariantCultureIgnoreCase)));

                                queueLog.ForContext("queueId", retrievalFolder.QueueId)
                                    .ForContext("queueName", retrievalFolder.QueueName)
                                    .Information("{Count} Retrieval Document(s) found for download in {QueueName}", retrievalDocumentsDetails.Count, retrievalFolder.QueueName);

                                // With nothing left, continue skips to the next override pass.
                                if (!retrievalDocumentsDetails.Any())
                                    continue;

                                // Read again here, separately from the access-check copy, to look
                                // up the folder tree of each document's own queue.
                                var queueRepo = userQueuesRepository.Read();
                                var retrievalFiles = new List<RetrievalFileJob>();
                                foreach (var retrievalDocument in retrievalDocumentsDetails)
                                {
                                    // SingleOrDefault throws when two queues share this id
                                    // ignoring case, and the catch below then ends this pass.
                                    var queue = queueRepo?.Queues.SingleOrDefault(q => string.Equals(q.Id, retrievalDocument.QueueId, StringComparison.InvariantCultureIgnoreCase));
                                    var queueFolders = queue?.FlattenFolders()?.ToList();
                                    string virtualParentFolder = string.Empty;
                                    // With IsFlattenFolders set, or no folder tree found,
                                    // virtualParentFolder stays empty and files land directly in
                                    // folderPath.
                                    if (!retrievalFolder.IsFlattenFolders && queueFolders != null)
                                    {
                                        // The loop body runs once for each folder entry whose Id
                                        // equals the document's FolderId, and not at all when none
                                        // does.
                                        foreach (var folder in queueFolders.Where(folder => folder.Id == retrievalDocument.FolderId))
                                        {
                                            var folderId = queueFolders.FirstOrDefault(x => x.Id == retrievalDocument.FolderId).Id;
                                            // Walks from the document's folder up through ParentId
                                            // until it reaches Guid.Empty, prepending each name.
                                            // For Finance (root) > Invoices > Paid, a document in
                                            // Paid gives "Finance/Invoices/Paid" (the platform's separator).
                                            do
                                            {
                                                virtualParentFolder = string.IsNullOrEmpty(virtualParentFolder)
                                                        ? queueFolders.FirstOrDefault(x => x.Id == folderId)?.FolderName
                                                        : queueFolders.FirstOrDefault(x => x.Id == folderId)?.FolderName + Path.DirectorySeparatorChar + virtualParentFolder;
                                                folderId = queueFolders.FirstOrDefault(x => x.Id == folderId).ParentId;
                                            } while (folderId != Guid.Empty);
                                        }
                                    }

                                    // Picks the override path at this pass's index when one
                                    // exists, otherwise RetrievalRootPath combined with
                                    // FolderName; for example, with two overrides, pass 1 uses
                                    // OverrideRetrievalPath[1].
                                    string folderPath = retrievalFolder?.OverrideRetrievalPath?.Count > folderIndex
                                                                ? retrievalFolder?.OverrideRetrievalPath[folderIndex]
                                                                : Path.Combine(settings.RetrievalRootPath, retrievalFolder.FolderName);
                                    // Path.Combine returns the second argument unchanged when it
                                    // is rooted, and a name such as ".." climbs out of the base.
                                    // Either way the resolved path no longer lies under
                                    // folderPath, and the document is skipped.
                                    if (!IsWithinFolder(folderPath, Path.Combine(folderPath, virtualParentFolder)))
                                    {
                                        queueLog.ForContext("queueId", retrievalFolder.QueueId)
                                            .ForContext("queueName", retrievalFolder.QueueName)
                                            .Warning("Skipping document {DocumentId}: folder {VirtualFolder} resolves outside of {FolderPath}", retrievalDocument.Id, virtualParentFolder, folderPath);
                                        continue;
                                    }
                                    // Path.Combine with one argument returns it as given, so the
                                    // job carries the relative virtual folder.
                                    retrievalFiles.Add(new RetrievalFileJob(retrievalDocument, folderPath, Path.Combine(virtualParentFolder), retrievalDocument.Id));
                                }

                                if (retrievalFiles.Count > 0)
                                {
                                    ParallelOptions parallelOptions = new ParallelOptions
                                    {
                                        MaxDegreeOfParallelism = processingSettings.ParallelDownloadCount
                                    };

                                    // Parallel.ForEach returns only after every job ends, and each
                                    // worker blocks on its download. ProcessDownload catches its
                                    // own exceptions, so one failure doesn't stop the others.
                                    Parallel.ForEach(retrievalFiles, parallelOptions, job =>
                                    {
                                        ProcessDownload(job, retrievalFolder, queueLog).GetAwaiter().GetResult();
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure here ends only this pass; the loops continue with the
                                // next override path or folder.
                                queueLog.Error(ex, "An error occurred while processing Queue {QueueName}", retrievalFolder.QueueName);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SystemLog.Error(e, "Retrieval processing aborted: Monitoring is disabled");
            }

        }

        private static string GetHeaderValueByKey(KeyValuePair<string, HttpResponseMessage> retrievalDownload, string headerName, bool convertFromBase64 = false)
        {
            // Looks in the response headers. When Value is null the ?. yields null, and != true
            // sends that case, like a missing header, to return null.
            if (retrievalDownload.Value?.Headers.TryGetValues(headerName, out var headerValues) != true)
            {
                return null;
            }

            var headerValue = headerValues.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(headerValue))
            {
                return null;
            }

            // Only the first value is used, and a blank one gives null; invalid base64 makes
            // Convert.FromBase64String throw FormatException to the caller.
            return convertFromBase64 ? FromBase64ToUtf8String(headerValue) : headerValue;
        }

        /// <summary>
        /// Both paths are made absolute, with an empty path meaning the current directory, and each
        /// gets a trailing separator before a case-insensitive prefix test. The separator stops
        /// sibling matches: base C:\Out becomes C:\Out\, so C:\Output\a\ fails while C:\Out\a\
        /// passes, and a path equal to the base also passes.
        /// </summary>
        private static bool IsWithinFolder(string basePath, string path)
        {
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()) && !fullBase.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                fullBase += Path.DirectorySeparatorChar;
            }

            var fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            if (!fullPath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !fullPath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                fullPath += Path.DirectorySeparatorChar;
            }

            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        private static string FromBase64ToUtf8String(string base64Encoded)
        {
            // Blank input is returned unchanged rather than decoded; otherwise the bytes are read
            // as UTF-8.
            if (string.IsNullOrWhiteSpace(base64Encoded))
            {
                return base64Encoded;
            }

            var bytes = Convert.FromBase64String(base64Encoded);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Downloads all files of one document and writes them under job.AbsoluteFolderPath. Every
        /// outcome, including an exception, ends in a log entry, and nothing is rethrown to the
        /// parallel loop.
        /// </summary>
        private async Task ProcessDownload(RetrievalFileJob job, RetrievalFolder retrievalFolder, Serilog.ILogger queueLog)
        {
            try
            {
                queueLog.ForContext("queueId", job.QueueId)
                    .ForContext("jobId", job.JobId)
                    .ForContext("documentId", job.DocumentId)
                    .Information("Downloading started for the document {DocumentId}", job.DocumentId);

                // JobId is read as partitionKey:documentId, so "p1:d9" gives "p1" and "d9"; a
                // JobId without a colon throws here and lands in the catch.
                var partitionKey = job.JobId.Split(":")[0];
                var retrievalDocumentId = job.JobId.Split(":")[1];
                // The result maps each file name to its HTTP response, and the responses are
                // disposed on both early returns below and one by one in the write loop.
                var retrievalDownloads = await workflowClient.DownloadRetrievalDocuments(job);


                // This check runs before the non-OK test, so a mix of 204 and other statuses is
                // logged as not found; in both cases no file is written.
                if (retrievalDownloads.Values.Any(x => x.StatusCode == HttpStatusCode.NoContent))
                {
                    queueLog.ForContext("queueId", job.QueueId)
                        .ForContext("jobId", job.JobId)
                        .ForContext("documentId", job.DocumentId)
                        .Warning("Document with Id {DocumentId} is not found. Removing the document from the download queue", job.DocumentId);
                    foreach (var download in retrievalDownloads.Values)
                        download.Dispose();
                    return;
                }

                if (retrievalDownloads.Values.Any(x => x.StatusCode != HttpStatusCode.OK))
                {
                    queueLog.ForContext("queueId", job.QueueId)
                          .ForContext("jobId", job.JobId)
                          .ForContext("documentId", job.DocumentId)
                          .Information("Downloading retrieval files for the document {DocumentId} is not Completed: Process completion is pending", job.DocumentId);
                    foreach (var download in retrievalDownloads.Values)
                        download.Dispose();
                    return;
                }

                queueLog.ForContext("queueId", job.QueueId)
                        .ForContext("jobId", job.JobId)
                        .ForContext("documentId", job.DocumentId)
                        .Debug("Download Completed for document {DocumentId}", job.DocumentId);

                // Fields are fetched once per document and reused when naming each of its files.
                var workflowFields = await workflowClient.RetrievalDocumentFields(retrievalDocumentId, partitionKey);
                queueLog.ForContext("queueId", job.QueueId)
                        .ForContext("jobId", job.JobId)
                        .ForContext("documentId", job.DocumentId)
                        .Debug("Received fields for document {DocumentId}", job.DocumentId);

                foreach (var retrievalDownload in retrievalDownloads)
                {
                    // The header is read before the response is taken into the using declaration,
                    // which disposes it at the end of this iteration, including on continue.
                    var documentType = GetHeaderValueByKey(retrievalDownload, NEXTSTEPDOCUMENTTYPEHEADER, convertFromBase64: true);
                    using var response = retrievalDownload.Value;
                    var fileName = retrievalDownload.Key;
                    var filePath = Path.Combine(job.AbsoluteFolderPath, DownloadFileHelpers.GetFileName(job, fileName, retrievalFolder, workflowFields, documentType));

                    // The full path is trimmed and then given a unique name, and only that final
                    // name is checked against the folder.
                    var newFileName = DownloadFileHelpers.GetUniqueFileName(DownloadFileHelpers.TrimFileName(filePath));
                    if (!IsWithinFolder(job.AbsoluteFolderPath, newFileName))
                    {
                        queueLog.ForContext("queueId", job.QueueId)
                            .ForContext("jobId", job.JobId)
                            .ForContext("documentId", job.DocumentId)
                            .Warning("Skipping file {FileName}: path resolves outside of {FolderPath}", fileName, job.AbsoluteFolderPath);
                        continue;
                    }
                    string directoryPath = Path.GetDirectoryName(newFileName);
                    // Virtual subfolders may not exist yet, and CreateDirectory builds every
                    // missing level.
                    if (!Directory.Exists(directoryPath))
                    {
                        queueLog.ForContext("queueId", job.QueueId)
                            .ForContext("jobId", job.JobId)
                            .ForContext("documentId", job.DocumentId)
                            .Warning("Directory {DirectoryPath} not Exists. Creating new Directory", directoryPath);
                        Directory.CreateDirectory(directoryPath);
                    }

                    // Multipart bodies are split into parts. Each part is written to a name from
                    // GetUniqueFileName(newFileName), called afresh for every part after the
                    // previous part's file was created.
                    if (response.Content.Headers.ContentType.MediaType == "multipart/mixed")
                    {
                        var multipartMemoryStreamProvider = await response.Content.ReadAsMultipartAsync();
                        foreach (var httpcontent in multipartMemoryStreamProvider.Contents)
                        {
                            using (Stream input = await httpcontent.ReadAsStreamAsync())
                            using (FileStream fs = File.Create(DownloadFileHelpers.GetUniqueFileName(newFileName)))
                            {
                                input.CopyTo(fs);
                            }
                        }
                    }
                    else
                    {
                        // Otherwise the whole body is copied into newFileName, which File.Create
                        // creates or overwrites.
                        using (Stream output = File.Create(newFileName))
                        using (Stream input = await response.Content.ReadAsStreamAsync())
                        {
                            input.CopyTo(output);
                        }
                    }

                    queueLog.ForContext("queueId", job.QueueId)
                        .ForContext("jobId", job.JobId)
                        .ForContext("documentId", job.DocumentId)
                        .Debug("{FileName} saved successfully in disk", Path.GetFileName(newFileName));
                }

                queueLog.ForContext("queueId", job.QueueId)
                        .ForContext("jobId", job.JobId)
                        .ForContext("documentId", job.DocumentId)
                        .Information("Downloading completed for the document {DocumentId}", job.DocumentId);
            }
            catch (Exception ex)
            {
                // Errors from any step, such as a bad JobId, a failed request or a file write, are
                // logged here, and the document is skipped for this run.
                queueLog.ForContext("queueId", job.QueueId)
                        .ForContext("jobId", job.JobId)
                        .ForContext("documentId", job.DocumentId)
                        .Error(ex, "An error occurred while downloading retrieval files for the document {DocumentId}", job.DocumentId);
            }
        }
    }
}
