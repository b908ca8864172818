using System;

namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Defines the properties of a Unity Forms queue folder.
    /// </summary>
    public class QueueFolderDescriptor
    {
        /// <summary>
        /// Gets or sets the unique identifier of the queue folder descriptor.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the parent unique identifier for the queue folder descriptor. This value can be empty,
        /// in which case the folder is expected to belong to a queue.
        /// </summary>
        public Guid ParentId { get; set; }

        /// <summary>
        /// Gets or sets the localized name of the queue folder descriptor (including the description).
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The safe version of the Name property value, meant for use when determining file system paths.
        /// </summary>
        public string FolderName => Queue.GetSafePathName(Name);
    }
}
