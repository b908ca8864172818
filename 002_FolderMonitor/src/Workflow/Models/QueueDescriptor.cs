using System.Collections.Generic;

namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Defines the properties of a Unity Forms queue.
    /// </summary>
    public class QueueDescriptor
    {
        /// <summary>
        /// Initializes a new <see cref="QueueDescriptor"/> instance.
        /// </summary>
        public QueueDescriptor() : this(null) { }

        /// <summary>
        /// Initializes a new <see cref="QueueDescriptor"/> instance using the specified descriptor.
        /// </summary>
        /// <param name="descriptor">
        /// The descriptor to initialize the new <see cref="QueueDescriptor"/> instance with.
        /// </param>
        public QueueDescriptor(QueueDescriptor descriptor)
        {
            // A null descriptor gives a null Id, Name and retention setting and an empty Fields
            // list.
            Id = descriptor?.Id;
            Name = descriptor?.Name;
            // The Fields list is shared with the source descriptor, not copied, so adding to or
            // removing from one changes the other.
            Fields = descriptor?.Fields ?? new List<QueueField>();
            FolderMonitorRetentionSetting = descriptor?.FolderMonitorRetentionSetting;
        }

        /// <summary>
        /// Gets or sets unique identifier of the Unity Forms queue.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the localized name of the Unity Forms queue (including the description).
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the fields associated with the Unity Forms queue.
        /// </summary>
        public List<QueueField> Fields { get; set; } = new List<QueueField>();

        /// <summary>
        /// Gets or sets the FolderMonitor retention setting fccociated with the Unity Forms queue.
        /// </summary>
        public FolderMonitorRetentionSetting FolderMonitorRetentionSetting { get; set; }
    }
}
