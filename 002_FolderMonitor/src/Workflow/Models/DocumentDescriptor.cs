namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Defines properties and behaviors related to identifying documents that have been
    /// submitted to Intake for processing.
    /// </summary>
    public class DocumentDescriptor
    {
        /// <summary>
        /// Initializes a new <see cref="DocumentDescriptor"/> instance with the specified
        /// document identifier and optional process identifier.
        /// </summary>
        /// <param name="documentId">
        /// The identifier of the OnBase document which was submitted for intake processing.
        /// </param>
        /// <param name="queueId">
        /// The identifier of the UnityForms queue specified at submission time.
        /// </param>
        /// <param name="folderId">
        /// Optionally, the identifier of the UnityForms directory specified at submission time.
        /// </param>
        /// <param name="processId">
        /// Optionally, the unique identifier of the intake process which was started for the
        /// submitted document.
        /// </param>
        public DocumentDescriptor(string documentId, string queueId, string folderId = null, string processId = null)
        {
            DocumentId = documentId;
            QueueId = queueId;
            FolderId = folderId;
            // A blank or whitespace-only process id becomes null, so callers need only a null
            // check to know whether a process was started. Document, queue and folder ids are
            // stored exactly as given, including null.
            ProcessId = string.IsNullOrWhiteSpace(processId) ? null : processId;
        }

        /// <summary>
        /// Gets the identifier of the OnBase document which was submitted for intake processing.
        /// </summary>
        public string DocumentId { get; }

        /// <summary>
        /// Gets the identifier of the UnityForms queue specified at submission time.
        /// </summary>
        public string QueueId { get; }

        /// <summary>
        /// Optionally, gets the identifier of the UnityForms directory specified at submission time
        /// </summary>
        public string FolderId { get; }

        /// <summary>
        /// Gets the unique identifier of the intake process which was started for the
        /// submitted document.
        /// </summary>
        public string ProcessId { get; }
    }
}
