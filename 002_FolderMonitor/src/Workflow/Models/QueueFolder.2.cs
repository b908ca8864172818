using System;
using System.Collections.Generic;
using System.Linq;

namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Represents a tree view node for workflow queue folders.
    /// </summary>
    public class QueueFolder : QueueFolderDescriptor
    {
        /// <summary>
        /// With no descriptor, the folder has Guid.Empty as both id and parent.
        /// </summary>
        public QueueFolder() : this(null, null) { }
        public QueueFolder(QueueFolderDescriptor descriptor, IEnumerable<QueueFolderDescriptor> folders = null)
        {
            // A null descriptor falls back to Guid.Empty, which is the same id the queue root
            // uses.
            this.Id = descriptor?.Id ?? Guid.Empty;
            this.ParentId = descriptor?.ParentId ?? Guid.Empty;
            this.Name = descriptor?.Name;
            // Every child node receives the whole descriptor list and picks out its own children,
            // so the full tree is built recursively. A folder whose ParentId is its own Id would
            // recurse without end.
            this.Folders = this.ExpandFolders(folders).ToDictionary(f => f.Id, f => f);
        }

        /// <summary>
        /// The folder name, made safe for use as a local path by the same rules as queue names.
        /// </summary>
        public string FolderName => Queue.GetSafePathName(this.Name);

        /// <summary>
        /// For a given <see cref="QueueFolderDescriptor"/> items collection this property expands
        /// the collection into a tree view nested folder view.
        /// </summary>
        public Dictionary<Guid, QueueFolder> Folders { get; }

        private IEnumerable<QueueFolder> ExpandFolders(IEnumerable<QueueFolderDescriptor> folders)
        {
            var descriptors = folders?.ToList();
            // A null or empty list gives a leaf node.
            if (descriptors?.Any() != true)
                yield break;

            // Children are the descriptors whose ParentId equals this node's Id; descriptors whose
            // parent is never found do not appear in the tree.
            foreach (var descr in descriptors.Where(f => f.ParentId == this.Id))
                yield return new QueueFolder(descr, descriptors);
        }
    }
}
