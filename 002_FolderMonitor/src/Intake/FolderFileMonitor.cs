/*
 * Lists the files waiting in one intake queue folder and in all of its configured subfolders.
 * EnumerateFiles checks the folder, reads the monitor settings and queue definitions, and resolves
 * the queue's directory under the settings root. It then hands off to EnumerateFilesForPath, which
 * walks the queue's folder tree recursively and matches files by each configured extension.
 * AddAlternateExtensions widens the extension list once, so that tif and jpg also find tiff and
 * jpeg files. Each match becomes an IntakeFile carrying the queue id, the queue directory, the
 * subfolder id and the path relative to the queue directory.
 */
namespace FolderMonitor.Intake
{
    using FolderMonitor.Configuration.Models;
    using FolderMonitor.Intake.Models;
    using FolderMonitor.Workflow.Models;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Data;

    /// <summary>
    /// Provides functionality for querying the files present
    /// within the various intake folders.
    /// </summary>
    public class FolderFileMonitor : IFolderFileMonitor
    {
        private readonly IRepository<MonitorSettings> settingsRepository;
        private readonly IRepository<UserQueues> queuesRepository;

        /// <summary>
        /// Initializes a new instance of the <see cref="FolderFileMonitor"/> class.
        /// </summary>
        /// <param name="settingsRepository">
        /// The repository responsible for providing the settings out of persistent storage.
        /// </param>
        /// <param name="queuesRepository">
        /// The repository responsible for providing queue information out of
        /// persistent storage.
        /// </param>
        public FolderFileMonitor(IRepository<MonitorSettings> settingsRepository, IRepository<UserQueues> queuesRepository)
        {
            this.settingsRepository = settingsRepository ?? throw new ArgumentNullException(nameof(settingsRepository));
            this.queuesRepository = queuesRepository ?? throw new ArgumentNullException(nameof(queuesRepository));
        }

        /// <inheritdoc/>
        public IEnumerable<IntakeFile> EnumerateFiles(MonitoredFolder folder)
        {
            if (folder == null)
            {
                throw new ArgumentNullException(nameof(folder));
            }

            // Only intake folders are accepted. Any other folder type is rejected with
            // ArgumentException rather than an empty result.
            if (folder.Type != MonitoredFolderType.Intake)
            {
                throw new ArgumentException($"Value must be of type { MonitoredFolderType.Intake }");
            }

            MonitorSettings settings = this.settingsRepository.Read();

            string queuePath = Path.Combine(settings.RootPath, folder.FolderName);
            // A missing queue directory yields an empty array instead of an exception, so a folder
            // not yet created simply has nothing pending.
            if (!Directory.Exists(queuePath))
            {
                return new IntakeFile[0];
            }

            // The queue is matched to the folder by id, ignoring case. If the queue list is null
            // or has no match, this gives null and the method returns an empty array below.
            Queue? queue = this.queuesRepository.Read().Queues?.FirstOrDefault(q => string.Equals(q.Id, folder.QueueId, StringComparison.InvariantCultureIgnoreCase));

            if (queue == null)
            {
                return new IntakeFile[0];
            }

            // Hidden and system files are skipped. Only the top level of each directory is read,
            // because the tree is walked by hand through the queue's folders. IgnoreInaccessible
            // false lets access errors surface instead of silently dropping files.
            EnumerationOptions options = new EnumerationOptions
            {
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
                BufferSize = 16384,
                IgnoreInaccessible = false,
                MatchCasing = MatchCasing.CaseInsensitive,
                MatchType = MatchType.Simple,
                RecurseSubdirectories = false,
                ReturnSpecialDirectories = false,
            };

            // The root call passes an empty folder id and relative path. EnumerateFilesForPath
            // turns the empty path into a null relative path on each IntakeFile.
            return this.EnumerateFilesForPath(folder.QueueId, queuePath, string.Empty, string.Empty, settings.FileExtensions, options, queue.Folders.Values);
        }

        private IEnumerable<IntakeFile> EnumerateFilesForPath(string queueId, string queuePath, string folderId, string relativeFolderPath, IEnumerable<string> fileExtensions, EnumerationOptions options, IEnumerable<QueueFolder>? children)
        {
            List<IntakeFile> files = new List<IntakeFile>();

            // Empty is normalised to null, so the root level reports no relative path and the path
            // joins below can test for null.
            relativeFolderPath = string.IsNullOrEmpty(relativeFolderPath) ? null : relativeFolderPath;

            string fullPath = relativeFolderPath != null ? Path.Combine(queuePath, relativeFolderPath) : queuePath;
            if (!Directory.Exists(fullPath))
            {
                return files;
            }

            // Reuses the caller's array when it already is one. A null extension list gives an
            // empty array, so no files are found at this level, but child folders are still
            // walked.
            string[] searchExtensions = fileExtensions as string[] ?? fileExtensions?.ToArray() ?? new string[0];
            searchExtensions = AddAlternateExtensions(searchExtensions);

            foreach (string fileExtension in searchExtensions)
            {
                // Extensions may be stored with or without a leading dot; both "pdf" and ".pdf"
                // become the pattern "*.pdf".
                string ext = fileExtension.StartsWith(".") ? fileExtension : "." + fileExtension;
                IEnumerable<string> pendingFiles = Directory.EnumerateFiles(fullPath, "*" + ext, options);
                files.AddRange(pendingFiles.Select(file => new IntakeFile(Path.GetFileName(file), queueId, queuePath, folderId, relativeFolderPath)));
            }

            if (children == null)
            {
                return files;
            }

            foreach (QueueFolder child in children)
            {
                // Children receive the already widened extensions, and AddAlternateExtensions then
                // finds tiff or jpeg present and adds nothing again. The relative path grows one
                // level per call, e.g. "Inbox", then "Inbox" joined with "Scans".
                files.AddRange(this.EnumerateFilesForPath(queueId, queuePath, child.Id.ToString("N"), relativeFolderPath != null ? Path.Combine(relativeFolderPath, child.FolderName) : child.FolderName, searchExtensions, options, child.Folders.Values));
            }

            return files;
        }

        /// <summary>
        /// Adds "tiff" when "tif" is listed and "jpeg" when "jpg" is listed, ignoring case, unless
        /// the longer form is already present. The comparison is against bare names, so an entry
        /// written as ".tif" does not trigger the addition. Example: ["pdf","TIF"] becomes
        /// ["pdf","TIF","tiff"].
        /// </summary>
        private string[] AddAlternateExtensions(string[] searchExtensions)
        {
            List<string> extensions = searchExtensions.ToList();
            if (extensions.Any(e => e.Equals("tif", StringComparison.InvariantCultureIgnoreCase))
                && !extensions.Any(e => e.Equals("tiff", StringComparison.InvariantCultureIgnoreCase)))
            {
                extensions.Add("tiff");
            }

            if (extensions.Any(e => e.Equals("jpg", StringComparison.InvariantCultureIgnoreCase))
                && !extensions.Any(e => e.Equals("jpeg", StringComparison.InvariantCultureIgnoreCase)))
            {
                extensions.Add("jpeg");
            }

            return extensions.ToArray();
        }
    }
}
