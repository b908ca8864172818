namespace FolderMonitor.Workflow.Models
{
    /// <summary>Captures the response recieved for an Intake request.</summary>
    public class IntakeResponse
    {
        /// <summary>
        /// Identifiers returned by intake for the submitted document.
        /// </summary>
        public string DocumentId { get; set; }
        public string QueueId { get; set; }
        public string ProcessId { get; set; }
    }
}
