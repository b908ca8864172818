using FolderMonitor.Configuration;

using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Defines the properties describing the Intake document meta for this application.
    /// </summary>
    public class IntakeSourceMetadata
    {
        /// <summary>
        /// Gets the name of the application sending the request.
        /// </summary>
        public string ApplicationName => ConfigurationConstants.FullApplicationName;

        /// <summary>
        /// Gets the version of the application sending the request.
        /// </summary>
        public string ApplicationVersion => "3.1.0";

        /// <summary>
        /// Gets or sets a value that identifies the origin of the intake request.
        /// </summary>
        public string SourceId { get; set; }

        /// <summary>
        /// Gets or sets a unique identifier provided by the client that is associated with
        /// the Workflow Document Processing process.
        /// </summary>
        public string ProcessId { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the UnityForms queue used by Work Assignment Routing
        /// to route files to work queues.
        /// </summary>
        [Required]
        public string QueueId { get; set; }

        /// <summary>
        /// Gets or sets the UnityForms directory identifier.
        /// </summary>
        public string FolderId { get; set; }

        /// <summary>
        /// Gets or sets the dictionary of custom metadata to use as workflow properties during routing.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; }
    }
}
