using System;

namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Defines the properties of a queue field.
    /// </summary>
    public class QueueField
    {
        /// <summary>
        /// Gets or sets the identifier of the queue field.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the details regarding the queue field.
        /// </summary>
        public string Name { get; set; }
    }
}
