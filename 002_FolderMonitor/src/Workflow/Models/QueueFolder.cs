using System;
using System.Collections.Generic;
using System.Linq;

namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Defines the properties and behaviors related to a Unity Forms queue folder.
    /// </summary>
    public class QueueFolder : QueueFolderDescriptor
    {
        /// <summary>
        /// Initializes a new <see cref="QueueFolder"/> instance
        /// </summary>
        public QueueFolder() : this(null, null) { }

        /// <summary>
        /// Initializes a new <see cref="QueueFolder"/> instance with the specified <see
        /// cref="QueueFolderDescriptor"/> and <see cref="QueueFolderDescriptor"/>(s).
        /// </summary>
        /// <param name="descriptor">
        /// The folder descriptor to use when initializing the new instance.
        /// </param>
        /// <param name="folders">
        /// Optionally, the initial subfolders to be created for the folder.  Default is
        /// <see langword="null"/>.
        /// </param>
        public QueueFolder(QueueFolderDescriptor descriptor, IEnumerable<QueueFolderDescriptor> folders = null)
        {
            // A null descriptor yields Guid.Empty for both ids, the same id that marks top-level
            // folders.
            Id = descriptor?.Id ?? Guid.Empty;
            ParentId = descriptor?.ParentId ?? Guid.Empty;
            Name = descriptor?.Name;
            Folders = ExpandFolders(folders)
                .ToDictionary(f => f.Id, f => f);
        }

        /// <summary>
        /// The safe version of the Name property value, meant for use when determining file system paths.
        /// </summary>
        public string FolderName => Queue.GetSafePathName(Name);

        /// <summary>
        /// Gets or sets the collection of Unity Forms subfolders within the folder.
        /// </summary>
        public Dictionary<Guid, QueueFolder> Folders { get; }

        private IEnumerable<QueueFolder> ExpandFolders(IEnumerable<QueueFolderDescriptor> folders)
        {
            // The input is materialized once, so each child receives the same full list and a
            // deferred query is not re-run on every enumeration.
            var descriptors = folders?.ToList();
            if (descriptors is null || !descriptors.Any())
            {
                yield break;
            }

            // Each level scans the whole list for descriptors whose ParentId matches this folder's
            // Id. Building the tree therefore costs roughly folders × depth comparisons. Each
            // child gets the complete list so it can find its own children the same way.
            foreach (var descriptor in descriptors.Where(f => f.ParentId == Id))
            {
                yield return new QueueFolder(descriptor, descriptors);
            }
        }
    }
}
