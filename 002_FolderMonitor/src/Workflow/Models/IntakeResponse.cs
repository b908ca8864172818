namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Defines fields deserialized from Intake ingestion response.
    /// </summary>
    public class IntakeResponse
    {
        /// <summary>
        /// Gets or sets the OnBase document identifier of the ingested document.
        /// </summary>
        public string DocumentId { get; set; }

        /// <summary>
        /// Gets or sets a value that identifies the origin of the request.
        /// </summary>
        public string QueueId { get; set; }

        /// <summary>
        /// Gets or sets a unique identifier provided by the client in the original metadata when
        /// calling ingest.  Intake routing will also associate this value with the Workflow
        /// Document Processing process.
        /// </summary>
        public string ProcessId { get; set; }
    }
}
