/*
 * Immutable reference to a document, holding its document and queue ids and optional folder and
 * process ids.
 */
using System.Net.Http;
using FolderMonitor.Configuration.Models;

namespace FolderMonitor.Workflow.Models
{
    public class DocumentDescriptor
    {
        public DocumentDescriptor(string documentId, string queueId, string folderId = null, string processId = null)
        {
            this.DocumentId = documentId;
            this.QueueId = queueId;
            this.FolderId = folderId;
            // Blank or whitespace-only process ids are stored as null, so callers need only a null
            // check.
            this.ProcessId = string.IsNullOrWhiteSpace(processId) == true ? null
                : processId;
        }

        public string DocumentId { get; }
        public string QueueId { get; }
        public string FolderId { get; }
        public string ProcessId { get; }
    }
}
