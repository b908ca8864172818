using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FolderMonitor.Workflow.Models
{
    /// <summary>
    /// Defines the properties and behaviors related to a Unity Forms queue and its folders.
    /// </summary>
    public class Queue : QueueDescriptor
    {
        /// <summary>
        /// Initializes a new <see cref="Queue"/> instance
        /// </summary>
        public Queue() : this(null, null) { }

        /// <summary>
        /// Initializes a new <see cref="Queue"/> instance with the specified <see
        /// cref="QueueDescriptor"/> and <see cref="QueueFolderDescriptor"/>(s).
        /// </summary>
        /// <param name="descriptor">
        /// The queue descriptor to use when initializing the new instance.
        /// </param>
        /// <param name="folders">
        /// Optionally, the initial folders to be created for the queue.  Default is
        /// <see langword="null"/>.
        /// </param>
        public Queue(QueueDescriptor descriptor, IEnumerable<QueueFolderDescriptor> folders = null)
            : base(descriptor)
        {
            // Builds the folder tree from the flat descriptor list. Top-level folders are those
            // whose ParentId is Guid.Empty, and each folder collects its own children by ParentId.
            // Descriptors whose parent is not in the list are left out. Two sibling folders with
            // the same Id make ToDictionary throw ArgumentException.
            Folders = ExpandFolders(folders)
                .ToDictionary(f => f.Id, f => f);
            FolderMonitorRetentionSetting = descriptor?.FolderMonitorRetentionSetting;
        }

        /// <summary>
        /// Gets or sets the collection of folder descriptor properties for Unity Forms folders within the queue.
        /// </summary>
        public Dictionary<Guid, QueueFolder> Folders { get; }

        /// <summary>
        /// The safe version of the Name property value, meant for use when determining file system paths.
        /// </summary>
        public string FolderName => GetSafePathName(Name);

        /// <summary>
        /// Gets the URL-safe version of the specified name.
        /// </summary>
        /// <param name="name">The name to render in a URL-safe format.</param>
        /// <returns></returns>
        public static string GetSafePathName(string name)
        {
            // Every non-word character, such as '-', '.', '(' or '/', becomes a space; letters,
            // digits and '_' stay. A null name gives an empty string.
            var safeName = pathNamePattern.Replace(name ?? string.Empty, " ");
            // Example: "Accounts - Payable (2)" becomes "Accounts   Payable  2 ", then "Accounts
            // Payable 2" after collapsing runs and trimming, then "Accounts_Payable_2" after the
            // next line.
            safeName = repeatingSpacePattern.Replace(safeName, " ").Trim();
            return safeName.Replace(" ", "_");
        }

        private static readonly Regex pathNamePattern = new Regex(
            @"\W",
            RegexOptions.Compiled | RegexOptions.Singleline);

        private static readonly Regex repeatingSpacePattern = new Regex(
            @"\s+",
            RegexOptions.Compiled | RegexOptions.Singleline);

        private static IEnumerable<QueueFolder> ExpandFolders(IEnumerable<QueueFolderDescriptor> folders)
        {
            // A root with Id Guid.Empty lets QueueFolder's own child lookup pick out the top-level
            // folders; the root itself is not returned.
            var rootFolder = new QueueFolder(new QueueFolderDescriptor { Id = Guid.Empty }, folders);
            foreach (var folder in rootFolder.Folders.Values)
            {
                yield return folder;
            }
        }

        /// <summary>
        /// Flattens a collection of folders into a recursive enumeration.
        /// </summary>
        /// <param name="folders">The folders to be flattened.</param>
        /// <returns>An enumeration of all folders in the flattened hierarchy.</returns>
        private static IEnumerable<QueueFolderDescriptor> FlattenFolders(IEnumerable<QueueFolder> folders)
        {
            if (folders == null)
            {
                yield break;
            }

            // Depth-first with each parent before its subfolders, so every folder appears before
            // any of its descendants.
            foreach (var f in folders)
            {
                yield return f;
                foreach (var sf in FlattenFolders(f.Folders.Values))
                {
                    yield return sf;
                }
            }
        }

        /// <summary>
        /// Flattens the current queue's folders into an enumeration.
        /// </summary>
        /// <returns>An enumeration of the flattened queue folders.</returns>
        public IEnumerable<QueueFolderDescriptor> FlattenFolders() =>
            FlattenFolders(Folders?.Values);
    }
}
