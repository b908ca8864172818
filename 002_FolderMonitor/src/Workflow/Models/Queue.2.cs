using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Represents a workflow queue with its folders arranged into a tree.
    /// </summary>
    public class Queue : QueueDescriptor
    {
        /// <summary>
        /// A queue built without a descriptor has null id and name, an empty field list and no
        /// folders.
        /// </summary>
        public Queue() : this(null) { }
        public Queue(QueueDescriptor descriptor, IEnumerable<QueueFolderDescriptor> folders = null)
            : base(descriptor)
        {
            // Only the top-level folders become keys here; deeper folders live in each node's own
            // Folders. Duplicate top-level ids make ToDictionary throw.
            this.Folders = this.ExpandFolders(folders).ToDictionary(f => f.Id, f => f);
            // Copied here because the base copy constructor does not take over the retention
            // setting.
            this.FolderMonitorRetentionSetting = descriptor?.FolderMonitorRetentionSetting;
        }

        /// <summary>
        /// The folders for this queue, including those nested inside of other folders.
        /// Identifies the entry point folders within the tree structure.
        /// </summary>
        /// <remarks>
        /// To find all folders within the tree, use <see cref="Queue.FlattenFolders"/>.
        /// </remarks>
        public Dictionary<Guid, QueueFolder> Folders { get; }

        /// <summary>
        /// The queue name made safe for use as a local folder name, for example "Sales  Q1/Q2"
        /// becomes "Sales_Q1_Q2".
        /// </summary>
        public string FolderName => GetSafePathName(this.Name);

        /// <summary>
        /// From all the folders for this queue projects the <see cref="QueueFolderDescriptor"/>
        /// objects from tree view object <see cref="QueueFolder"/> into
        /// a read-only flat list.
        /// </summary>
        public IEnumerable<QueueFolderDescriptor> FlattenFolders()
            => this.FlattenFolders(this.Folders?.Values);

        /// <summary>
        /// Builds a virtual root whose id is Guid.Empty, so folders whose ParentId is Guid.Empty
        /// end up as the top-level entries.
        /// </summary>
        private IEnumerable<QueueFolder> ExpandFolders(IEnumerable<QueueFolderDescriptor> folders)
        {
            QueueFolder node = new QueueFolder(
                new QueueFolderDescriptor
                {
                    Id = Guid.Empty,
                    Name = null,
                    ParentId = Guid.Empty
                },
                folders);

            // Only the root's children are returned; the root itself is never added to Folders.
            foreach (QueueFolder f in node.Folders.Values)
                yield return f;
        }
        /// <summary>
        /// Depth-first pre-order walk: each folder comes before its descendants.
        /// </summary>
        private IEnumerable<QueueFolderDescriptor> FlattenFolders(IEnumerable<QueueFolder> folders)
        {
            // A null collection yields nothing instead of throwing.
            if (folders == null)
                yield break;

            foreach (QueueFolder folder in folders)
            {
                yield return folder;
                foreach (var f in this.FlattenFolders(folder.Folders.Values))
                    yield return f;
            }
        }

        /// <summary>Finds and returns a safe value for the specified queue name for use
        /// as folder name on Windows.</summary>
        /// <param name="name">The value to convert to something safe.</param>
        public static string GetSafePathName(string name)
        {
            // https://www.i-programmer.info/programming/cc/12138-working-with-regular-expressions-in-c3.html
            string safeName = pathNamePattern.Replace(name ?? String.Empty, delimiter);
            // Collapse runs of white-space into a single space to save path length space
            safeName = repeatingSpacePattern.Replace(safeName, delimiter);
            // Final trim for spaces.
            safeName = safeName.Trim();
            // After trimming replace any remaining white-space delimiters with underscore.
            return safeName.Replace(delimiter, "_");
        }

        /// <summary>
        /// A space is used as a temporary placeholder so runs can be collapsed and trimmed before
        /// it becomes an underscore.
        /// </summary>
        private const string delimiter = " ";
        /// <summary>
        /// \W matches every character that is not a letter, digit or underscore, so all
        /// punctuation, including path separators, becomes the placeholder.
        /// </summary>
        private static readonly Regex pathNamePattern = new Regex("\\W", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Collapses any run of whitespace to one placeholder, so "a  -  b" ends up as "a_b" and
        /// not "a_____b".
        /// </summary>
        private static readonly Regex repeatingSpacePattern = new Regex("\\s+", RegexOptions.Compiled | RegexOptions.Singleline);
    }
}
