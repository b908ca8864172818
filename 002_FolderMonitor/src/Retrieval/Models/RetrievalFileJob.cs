/*
 * Adds a job id to a RetrievalFile. Newtonsoft matches JSON keys to the JsonConstructor parameter
 * names, so renaming a parameter breaks reading saved jobs. The second constructor maps a
 * RetrievalDocumentDetails into the same checks.
 */
using System.Transactions;

using Newtonsoft.Json;

namespace FolderMonitor.Retrieval.Models
{
    public class RetrievalFileJob : RetrievalFile
    {
        [JsonConstructor]
        public RetrievalFileJob(string jobId,
                                string documentId,
                                string queueId,
                                string queuePath,
                                string folderId,
                                string folderPath,
                                List<RetrievalFileDetails> retrievalFileDetails)
            : base(documentId, queueId, queuePath, folderId, folderPath, retrievalFileDetails)
        {
            // The base checks run before this one, so their errors come first. A job id that is
            // only whitespace passes here.
            if (string.IsNullOrEmpty(jobId))
                throw new ArgumentException("Value can not be null.", nameof(jobId));

            this.JobId = jobId;
        }

        /// <summary>
        /// A null QueueId still reaches the base check and throws ArgumentException. The base
        /// parses the FolderId GUID text again and filters Files down to the pending entries.
        /// </summary>
        public RetrievalFileJob(RetrievalDocumentDetails retrievalDocumentDetails,
                                string queuePath,
                                string folderPath,
                                string jobId)
            : this(
                jobId,
                retrievalDocumentDetails.Id,
                retrievalDocumentDetails.QueueId!,
                queuePath,
                retrievalDocumentDetails.FolderId.ToString(),
                folderPath,
                retrievalDocumentDetails.Files)
        { }

        public string JobId { get; }
    }
}
