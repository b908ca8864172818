/*
 * Marks intake and retrieval queue folders on disk as enabled or disabled, and keeps their
 * subfolder trees in line with the queue configuration. A disabled folder is flagged by writing a
 * folder-disabled.txt marker file into it; enabling deletes that marker. Enabling an intake folder
 * also creates each configured subfolder and clears its marker. It then walks the existing
 * directories so that any subfolder no longer configured gets the marker. The Update overloads
 * call UpdateFolderInfoFile, then UpdateChildFolders, then (for intake only)
 * UpdateOrphanedFolders, and IOExceptions inside these helpers are logged rather than thrown.
 */
namespace FolderMonitor.Intake
{
    using FolderMonitor.Configuration.Models;
    using FolderMonitor.Data;
    using FolderMonitor.Intake.Models;
    using FolderMonitor.Logging;
    using FolderMonitor.Retrieval.Models;
    using Serilog;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using FolderMonitor.Workflow.Models;

    /// <summary>
    /// Responsible for managing the state (enabled or disabled) of individual
    /// intake monitored folders.
    /// </summary>
    public class FolderStateManager : IFolderStateManager
    {
        private const string DisabledMessage = "This folder is not currently configured for monitoring.";
        private readonly IRepository<MonitorSettings> monitorSettingsRepository;
        private readonly ILogger log;

        /// <summary>
        /// Initializes a new instance of the <see cref="FolderStateManager"/> class.
        /// </summary>
        /// <param name="monitorSettingsRepository">
        /// An instance of <see cref="IRepository{MonitorSettings}"/> which handles the persistent
        /// storage aspect of the monitor settings.
        /// </param>
        /// <param name="logFactory">
        /// An instance of a <see cref="ILogFactory"/> which grants access
        /// to logging.
        /// </param>
        public FolderStateManager(IRepository<MonitorSettings> monitorSettingsRepository, ILogFactory logFactory)
        {
            this.monitorSettingsRepository = monitorSettingsRepository ?? throw new ArgumentNullException(nameof(monitorSettingsRepository));
            if (logFactory == null)
            {
                throw new ArgumentNullException(nameof(logFactory));
            }

            this.log = logFactory.CreateSystem();
        }

        /// <summary>
        /// Makes the marker file's presence match the requested state. Disabling a folder that does
        /// not exist does nothing, so no directory is created just to hold the marker. Enabling
        /// when no marker exists also does nothing. Only IOException is caught; other exceptions,
        /// such as UnauthorizedAccessException, reach the caller.
        /// </summary>
        private async Task UpdateFolderInfoFile(string folderPath, bool enabled)
        {
            try
            {
                string markerFilePath = Path.Combine(folderPath, "folder-disabled.txt");

                if (!enabled && !Directory.Exists(folderPath))
                {
                    return;
                }

                if (enabled && !File.Exists(markerFilePath))
                {
                    return;
                }

                if (!enabled)
                {
                    await File.WriteAllTextAsync(markerFilePath, DisabledMessage);
                }
                else
                {
                    File.Delete(markerFilePath);
                }
            }
            catch (IOException ex)
            {
                this.log.Error(ex, "Failed to update folder state info file for path {FolderPath}", folderPath);
            }
        }

        /// <summary>
        /// Works depth-first over the configured tree: each child directory is created if needed,
        /// its marker is cleared, and then its own children are handled. The returned list holds
        /// every visited path, parent before descendants. UpdateOrphanedFolders later treats these
        /// paths as the valid ones.
        /// </summary>
        private async Task<IEnumerable<string>> UpdateChildFolders(string folderPath, IReadOnlyList<QueueFolder>? children)
        {
            List<string> results = new List<string>();

            if (children == null || !children.Any())
            {
                return results;
            }

            foreach (QueueFolder child in children)
            {
                // Example: a FolderName of "..\other" gives "other", so the child lands at
                // folderPath\other. A null name gives an empty name, and the combined path equals
                // folderPath.
                string safeFolderName = Path.GetFileName(child.FolderName ?? string.Empty); // strip traversal chars
                var childPath = Path.Combine(folderPath, safeFolderName);

                //Final validation: must be under folderPath
                if (!childPath.StartsWith(Path.GetFullPath(folderPath), StringComparison.OrdinalIgnoreCase))
                {
                    throw new UnauthorizedAccessException("Invalid child path.");
                }

                // The path is recorded before creation is attempted, so a folder whose creation
                // failed still counts as valid and is not marked as orphaned.
                results.Add(childPath);

                try
                {
                    Directory.CreateDirectory(childPath);
                }
                catch (IOException ex)
                {
                    this.log.Error(ex, "Failed to create monitored sub-directory {FolderPath}", childPath);
                }

                await this.UpdateFolderInfoFile(childPath, true);

                results.AddRange(await this.UpdateChildFolders(childPath, child.Folders.Values.ToArray()));
            }

            return results;
        }

        /// <summary>
        /// Recursively visits every existing directory beneath folderPath and writes the disabled
        /// marker into any whose path is not in validChildPaths. [Logs] and [Archive] directories,
        /// and everything inside them, are skipped because the continue comes before the recursive
        /// call. Valid directories are still descended into, so an unconfigured grandchild under a
        /// configured child is found.
        /// </summary>
        private async Task UpdateOrphanedFolders(string folderPath, ICollection<string> validChildPaths)
        {
            try
            {
                if (!Directory.Exists(folderPath))
                {
                    return;
                }
            }
            catch (IOException)
            {
                // ignored
            }

            try
            {
                IEnumerable<string> childPaths = Directory.EnumerateDirectories(folderPath, "*", SearchOption.TopDirectoryOnly);
                foreach (string childPath in childPaths)
                {
                    if (childPath.EndsWith("[Logs]", StringComparison.OrdinalIgnoreCase) || childPath.EndsWith("[Archive]", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Membership uses the set's comparer, so the enumerated path has to equal
                    // exactly the string that UpdateChildFolders built with Path.Combine.
                    if (!validChildPaths.Contains(childPath))
                    {
                        await this.UpdateFolderInfoFile(childPath, false);
                    }

                    await this.UpdateOrphanedFolders(childPath, validChildPaths);
                }
            }
            catch (IOException ex)
            {
                this.log.Error(ex, "Failed to update orphaned directory state at {FolderPath}", folderPath);
            }
        }

        /// <inheritdoc/>
        public async Task Update(IntakeFolder folder, bool enabled, IReadOnlyList<QueueFolder>? children = null)
        {
            if (folder == null)
            {
                throw new ArgumentNullException(nameof(folder));
            }

            MonitorSettings settings = this.monitorSettingsRepository.Read(new MonitorSettings());
            string folderPath = Path.Combine(settings.RootPath, folder.FolderName);
            
            // The root folder's marker is set first. When disabling, this is the only change, and
            // existing subfolders keep whatever marker state they had.
            await this.UpdateFolderInfoFile(folderPath, enabled);
            
            if (enabled)
            {
                // When enabling, children must not be null. ToList throws ArgumentNullException on
                // null. The folders are taken with their subfolders, so the whole tree is created.
                List<QueueFolder> directories = children!.ToList();

                // The default comparer makes the orphan check exact and case-sensitive. The orphan
                // pass has to run after the child folders are created, because the set it checks
                // against comes from that step.
                HashSet<string> validChildPaths = new HashSet<string>(await this.UpdateChildFolders(folderPath, directories));

                await this.UpdateOrphanedFolders(folderPath, validChildPaths);
            }
        }

        /// <inheritdoc/>
        public async Task Update(RetrievalFolder folder, bool enabled, IReadOnlyList<QueueFolder>? children = null)
        {
            if (folder == null)
            {
                throw new ArgumentNullException(nameof(folder));
            }

            // When any override paths are listed, each one is handled in place of the folder under
            // RetrievalRootPath. Each target gets the same marker and child-folder handling as
            // intake, but no orphan pass runs, and a null children list just creates nothing.
            if (folder.OverrideRetrievalPath?.Count > 0)
            {
                foreach (string overridePath in folder.OverrideRetrievalPath)
                {
                    await this.UpdateFolderInfoFile(overridePath, enabled);
                    if (enabled)
                    {
                        await this.UpdateChildFolders(overridePath, children);
                    }
                }
            }
            else
            {
                MonitorSettings settings = this.monitorSettingsRepository.Read(new MonitorSettings());
                string folderPath = Path.Combine(settings.RetrievalRootPath, folder.FolderName);

                await this.UpdateFolderInfoFile(folderPath, enabled);

                if (enabled)
                {
                    await this.UpdateChildFolders(folderPath, children);
                }
            }
        }
    }
}
