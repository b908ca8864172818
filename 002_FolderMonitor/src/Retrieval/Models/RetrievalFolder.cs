using FolderMonitor.Workflow.Models;
using FolderMonitor.Configuration.Models;

namespace FolderMonitor.Retrieval.Models
{
    /// <summary>
    /// Contains metadata for a workflow queue that is being monitored.
    /// </summary>
    public class RetrievalFolder : MonitoredFolder
    {
        /// <summary>
        /// Newtonsoft uses this constructor to rebuild folders from stored JSON.
        /// </summary>
        [Newtonsoft.Json.JsonConstructor]
        public RetrievalFolder(string queueId, string queueName, string folderName)
            : base(queueId, queueName, folderName)
        { }

        public RetrievalFolder(Queue queue)
            : base(queue.Id, queue.Name, queue.FolderName) { }

        /// <summary>
        /// A null fileNamePattern is stored unchanged.
        /// </summary>
        public RetrievalFolder(Queue queue, bool isFlattenFolders, string fileNamePattern)
            : base(queue.Id, queue.Name, queue.FolderName)
        {
            this.IsFlattenFolders = isFlattenFolders;
            this.FileNamePattern = fileNamePattern;
        }

        /// <summary>
        /// The fixed type lets code holding a MonitoredFolder tell retrieval folders apart.
        /// </summary>
        public override MonitoredFolderType Type => MonitoredFolderType.Retrieval;

        /// <summary>
        /// true to treat the source document as single file and download into a flat directory structure.
        /// </summary>
        public bool IsFlattenFolders { get; set; }

        /// <summary>
        /// Overrides the name of the resulting PDF file.
        /// </summary>
        public string? FileNamePattern { get; set; }

        /// <summary>
        /// Gets or sets the path that the retrieved files will be placed in.
        /// </summary>
        public List<string>? OverrideRetrievalPath { get; set; }
    }
}
