/*
 * Checks and normalizes where one retrieved document belongs: its queue id, the absolute queue
 * folder, an optional relative subfolder and its file entries. The constructor rejects bad ids and
 * paths, writes the folder id as canonical GUID text, and keeps only the files still marked
 * pending. AbsoluteFolderPath joins the queue folder and subfolder.
 */
using System.Transactions;

using Newtonsoft.Json;

using FolderMonitor.Workflow;

namespace FolderMonitor.Retrieval.Models
{
    public class RetrievalFile
    {
        public RetrievalFile(string documentId,
                             string queueId,
                             string queuePath,
                             string folderId,
                             string folderPath,
                             List<RetrievalFileDetails> retrievalFileNames)
        {
            if (string.IsNullOrWhiteSpace(documentId))
                throw new ArgumentException("Value must include a file name.", nameof(documentId));

            if (string.IsNullOrWhiteSpace(queueId))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(queueId));

            if (string.IsNullOrWhiteSpace(queuePath))
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(queuePath));

            if (!Path.IsPathRooted(queuePath))
                throw new ArgumentException("Value must be an absolute path.", nameof(queuePath));

            // Only null is rejected; an empty list is accepted and leaves RetrievalFileDetails
            // empty.
            if (retrievalFileNames == null)
                throw new ArgumentException("Value can not be null or empty.", nameof(retrievalFileNames));

            // Clean up the values received.
            folderPath = string.IsNullOrWhiteSpace(folderPath) ? string.Empty : folderPath!;
            // A rooted folder path would make Path.Combine in AbsoluteFolderPath discard
            // QueuePath, so only relative paths are allowed.
            if (folderPath.Length > 0 && Path.IsPathRooted(folderPath))
                throw new ArgumentException("Value must be a relative path.", nameof(folderPath));

            this.DocumentId = documentId;
            this.QueueId = queueId;
            this.QueuePath = queuePath;

            // A blank id becomes the empty GUID text. Any other text is parsed, which throws
            // FormatException if it is not a GUID, and is rewritten in lowercase hyphenated form.
            this.FolderId = string.IsNullOrWhiteSpace(folderId)
                ? Guid.Empty.ToString()
                : new Guid(folderId!).ToString();

            this.FolderPath = this.FolderId.Length > 0 ? folderPath : string.Empty;
            // The match ignores case, so "Pending" is kept, while entries with a null or other
            // status are dropped.
            this.RetrievalFileDetails = retrievalFileNames.Where(x => string.Equals(x.Status, "pending", StringComparison.InvariantCultureIgnoreCase)).ToList();
        }

        public string QueueId { get; }
        public string QueuePath { get; }

        public string FolderId { get; }
        public string FolderPath { get; }

        public string DocumentId { get; }

        public List<RetrievalFileDetails> RetrievalFileDetails { get; set; }

        /// <summary>
        /// Not serialized because it is derived. For example, queue path C:\q and folder path a\b
        /// give C:\q\a\b.
        /// </summary>
        [JsonIgnore]
        public string AbsoluteFolderPath => Path.Combine(this.QueuePath, this.FolderPath);
    }
}
