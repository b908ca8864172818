/*
 * Serves HTTP endpoints that list, create, edit and remove per-queue retrieval folder mappings
 * held in the monitor settings. Reads combine the stored retrieval folders with queue definitions
 * from a second repository, which supply each mapping's fields and retention setting. Writes go
 * through the settings repository's Modify, whose callback edits the current settings and returns
 * the object to hand back, or null. The GET routes hand out file name patterns with their braces
 * removed, and the POST route puts them back, so a pattern can be read, edited and posted back.
 * Override paths are checked against the disk, the configured roots and other queues' overrides
 * before any update.
 */
namespace FolderMonitor.API.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using FolderMonitor.API.Models;
    using FolderMonitor.Configuration.Models;
    using FolderMonitor.Core.Validation;
    using FolderMonitor.Data;
    using FolderMonitor.Retrieval.Models;

    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.ModelBinding;

    [Route("api/settings/monitoring/folders/retrieval")]
    public class RetrievalFolderMappingController : APIControllerBase
    {
        /// <summary>
        /// Holds the monitor settings: the retrieval folder list plus the intake root and the
        /// retrieval root that override paths are compared against.
        /// </summary>
        private readonly IRepository<MonitorSettings> settingsRepository;
        /// <summary>
        /// Supplies queue definitions, which are matched to mappings by queue id.
        /// </summary>
        private readonly IRepository<UserQueues> queuesRepository;
        /// <summary>
        /// Matched as a plain substring, so any path with two dots in a row fails, for example
        /// "C:\data..old" as well as "C:\a\..\b".
        /// </summary>
        private const string PATHTRAVERSALFORMAT = "..";
        private const string PATHVALIDATIONMESSAGE = "Path traversal or invalid directory detected.";

        public RetrievalFolderMappingController(IRepository<MonitorSettings> settingsRepository, IRepository<UserQueues> queuesRepository)
        {
            this.settingsRepository = settingsRepository ?? throw new ArgumentNullException(nameof(settingsRepository));
            this.queuesRepository = queuesRepository ?? throw new ArgumentNullException(nameof(queuesRepository));
        }

        [HttpGet]
        public ActionResult<IEnumerable<RetrievalFolderMapping>> GetFolderMappings()
        {
            MonitorSettings settings = this.settingsRepository.Read(new MonitorSettings());
            var userQueues = this.queuesRepository.Read(new UserQueues());

            // Builds one mapping per stored folder, stripping braces from the pattern, so
            // "{a}--{b}" is returned as "a--b". Fields and retention come from the queue with the
            // same id, and fall back to an empty list or a new setting when that queue or the
            // queue list is missing.
            return new ActionResult<IEnumerable<RetrievalFolderMapping>>(
                settings.RetrievalFolders.Select(
                    f => new RetrievalFolderMapping
                             {
                                 FolderName = f.FolderName,
                                 FileNamePattern = string.IsNullOrEmpty(f.FileNamePattern) ? null : f.FileNamePattern.Replace("{", string.Empty).Replace("}", string.Empty),
                                 IsFlattenFolders = f.IsFlattenFolders,
                                 Fields = userQueues?.Queues?.FirstOrDefault(q => q.Id == f.QueueId)?.Fields ?? new List<Workflow.Models.QueueField>(),
                                 OverrideRetrievalPath = f.OverrideRetrievalPath ?? new List<string>(),
                                 FolderMonitorRetentionSetting = userQueues?.Queues?.FirstOrDefault(q => q.Id == f.QueueId)?.FolderMonitorRetentionSetting ?? new Workflow.Models.FolderMonitorRetentionSetting(),
                                 QueueId = f.QueueId,
                                 QueueName = f.QueueName,
                             }));
        }

        /// <summary>
        /// Same projection as the list route, for a single queue.
        /// </summary>
        [HttpGet("{queueId}")]
        public ActionResult<RetrievalFolderMapping> GetFolderMappings(string queueId)
        {
            MonitorSettings settings = this.settingsRepository.Read(new MonitorSettings());
            UserQueues userQueues = this.queuesRepository.Read(new UserQueues());
            var retrievalFolder = settings.RetrievalFolders.FirstOrDefault(x => x.QueueId == queueId);
            if (retrievalFolder == null)
            {
                // An unknown queue id gives 204 No Content, not 404.
                return NoContent();
            }

            return new ActionResult<RetrievalFolderMapping>(
                new RetrievalFolderMapping
                    {
                        FolderName = retrievalFolder.FolderName,
                        FileNamePattern = string.IsNullOrEmpty(retrievalFolder.FileNamePattern) ? null : retrievalFolder.FileNamePattern.Replace("{", string.Empty).Replace("}", string.Empty),
                        IsFlattenFolders = retrievalFolder.IsFlattenFolders,
                        Fields = userQueues?.Queues?.FirstOrDefault(q => q.Id == retrievalFolder.QueueId)?.Fields ?? new List<Workflow.Models.QueueField>(),
                        OverrideRetrievalPath = retrievalFolder.OverrideRetrievalPath ?? new List<string>(),
                        FolderMonitorRetentionSetting = userQueues?.Queues?.FirstOrDefault(q => q.Id == retrievalFolder.QueueId)?.FolderMonitorRetentionSetting ?? new Workflow.Models.FolderMonitorRetentionSetting(),
                        QueueId = retrievalFolder.QueueId,
                        QueueName = retrievalFolder.QueueName
                    });
        }

        /// <summary>
        /// Creates a mapping for the queue, or updates flattening and pattern on an existing one.
        /// The pattern is stored exactly as given, with no braces added.
        /// </summary>
        [HttpPut("{queueId}")]
        public IActionResult AddFolderMapping([BindRequired][FromRoute] string queueId, [FromQuery] bool isFlattenFolders = false, [FromQuery] string fileNamePattern = null)
        {
            MonitorSettings settings = this.settingsRepository.Read(new MonitorSettings());
            // Adding is refused until a retrieval root path is configured.
            if (string.IsNullOrWhiteSpace(settings.RetrievalRootPath))
            {
                return BadRequest(new ErrorResult<string>("Retrieval path is empty. Cannot add queue for retrieval"));
            }

            var userQueues = this.queuesRepository.Read(new UserQueues());
            // SingleOrDefault throws if two queues share the id.
            var queue = userQueues.Queues?.SingleOrDefault(q => string.Equals(q.Id, queueId));
            var exists = settings.RetrievalFolders.Any(f => string.Equals(f.QueueId, queueId));

            // Returns 404 only when neither a queue nor a mapping exists, so a mapping whose queue
            // was removed can still be updated.
            if (queue == null && !exists)
            {
                return NotFound(new ErrorResult<string>("The requested queue does not exist."));
            }

            RetrievalFolder result = null;
            bool notFound = false;
            // The callback looks up the mapping again in the settings that Modify supplies. A new
            // folder is built from the queue found in the earlier read.
            this.settingsRepository.Modify(
                currentSettings =>
                    {
                        // A missing settings object is replaced with a fresh one, so the first
                        // mapping can be added.
                        if (currentSettings == null)
                        {
                            currentSettings = new MonitorSettings();
                        }

                        RetrievalFolder retrievalFolder = currentSettings.RetrievalFolders.SingleOrDefault(f => string.Equals(f.QueueId, queueId));
                        if (retrievalFolder != null)
                        {
                            retrievalFolder.IsFlattenFolders = isFlattenFolders;
                            retrievalFolder.FileNamePattern = fileNamePattern;
                        }
                        else if (queue != null)
                        {
                            retrievalFolder = new RetrievalFolder(queue, isFlattenFolders, fileNamePattern);
                            currentSettings.RetrievalFolders.Add(retrievalFolder);
                        }
                        else
                        {
                            // Reached only when the mapping was present in the earlier read but is
                            // gone here, and the queue is also missing. The flag turns this into a
                            // 404 after Modify returns.
                            notFound = true;
                            return null;
                        }

                        result = retrievalFolder;
                        return currentSettings;
                    },
                new MonitorSettings());

            if (notFound)
            {
                return NotFound(new ErrorResult<string>("The requested queue does not exist."));
            }

            return Ok(
                new RetrievalFolderMapping(result));
        }

        [HttpPost("{queueId}")]
        public IActionResult UpdateFolderMapping([BindRequired][FromRoute]string queueId, [FromBody][BindRequired]RetrievalFolderMapping folderMapping)
        {
            MonitorSettings settings = this.settingsRepository.Read(new MonitorSettings());
            // Validation runs against the settings read here, before Modify is called, and returns
            // the first failing message.
            string validationResult = ValidateOverridePath(settings, queueId, folderMapping.OverrideRetrievalPath);
            if (!string.IsNullOrWhiteSpace(validationResult))
            {
                return BadRequest(new ErrorResult<string>(validationResult));
            }

            RetrievalFolder result = null;
            this.settingsRepository.Modify(
                currentSettings =>
                    {
                        // Null settings or no mapping for the queue leave result null, which
                        // becomes 204 below.
                        RetrievalFolder retrievalFolder = currentSettings?.RetrievalFolders.SingleOrDefault(f => string.Equals(f.QueueId, queueId));
                        if (retrievalFolder == null)
                        {
                            return null;
                        }

                        retrievalFolder.IsFlattenFolders = folderMapping.IsFlattenFolders;
                        // The GET routes hand the pattern out without braces, so each segment that
                        // is not blank, a field id or already braced gets them back, and a pattern
                        // posted back unchanged keeps its tokens. A null pattern or override list
                        // clears the stored one.
                        retrievalFolder.FileNamePattern = folderMapping.FileNamePattern == null ? null : string.Join("--", folderMapping.FileNamePattern.Split("--").Select(p => string.IsNullOrEmpty(p) || Guid.TryParse(p, out _) || p.StartsWith("{") ? p : "{" + p + "}"));
                        // The posted list replaces the stored overrides wholesale.
                        retrievalFolder.OverrideRetrievalPath = folderMapping.OverrideRetrievalPath;

                        result = retrievalFolder;
                        return currentSettings;
                    },
                new MonitorSettings());

            if (result == null)
            {
                return NoContent();
            }

            return Ok(new RetrievalFolderMapping(result));
        }

        [HttpDelete("{queueId}")]
        public IActionResult RemoveFolderMapping([BindRequired][FromRoute]string queueId)
        {
            // Returns 200 whether or not a mapping existed, so repeating the call is harmless.
            this.settingsRepository.Modify(
                currentSettings =>
                    {
                        RetrievalFolder folder = currentSettings?.RetrievalFolders.SingleOrDefault(f => string.Equals(f.QueueId, queueId));
                        if (folder != null)
                        {
                            currentSettings.RetrievalFolders.Remove(folder);
                        }

                        return currentSettings;
                    },
                new MonitorSettings());
            return Ok();

        }

        [HttpDelete]
        public IActionResult ClearFolderMappings()
        {
            this.settingsRepository.Modify(
                currentSettings =>
                    {
                        // Removes every mapping. Null settings are passed through unchanged.
                        currentSettings?.RetrievalFolders.Clear();
                        return currentSettings;
                    },
                new MonitorSettings());

            return Ok();
        }

        /// <summary>
        /// Returns null when the overrides are acceptable, otherwise the message for the first
        /// failed check. A null or empty list passes at once. Syntax and rooting are checked before
        /// the disk is touched.
        /// </summary>
        private static string ValidateOverridePath(MonitorSettings settings, string queueId, List<string> overrideRetrievalPath)
        {
            if (overrideRetrievalPath == null || !overrideRetrievalPath.Any())
            {
                return null;
            }

            // One blank entry or any invalid path character rejects the whole list.
            if (overrideRetrievalPath.Exists(x => string.IsNullOrWhiteSpace(x) || x.IndexOfAny(Path.GetInvalidPathChars()) >= 0))
            {
                return "Invalid Path";
            }

            // Any final segment with an extension counts as a file, so "D:\out\v1.2" is rejected
            // because its extension is ".2".
            if (overrideRetrievalPath.Exists(x => !string.IsNullOrWhiteSpace(Path.GetExtension(x))))
            {
                return $"Specified path '{overrideRetrievalPath.FirstOrDefault(x => !string.IsNullOrWhiteSpace(Path.GetExtension(x)))}' must be a directory";
            }

            // Relative paths such as "out\docs" are rejected; only rooted paths continue.
            if (overrideRetrievalPath.Exists(x => !Path.IsPathRooted(x)))
            {
                return $"Specified path '{overrideRetrievalPath.FirstOrDefault(x => !Path.IsPathRooted(x))}' is not an absolute path.";
            }

            // Also fails when the retrieval root itself is unsafe, and a blank root counts as
            // unsafe.
            if (overrideRetrievalPath.Exists(x => !IsSafeDirectoryPath(x)) 
                || !IsSafeDirectoryPath(settings.RetrievalRootPath))
            {
                return PATHVALIDATIONMESSAGE;
            }

            // Checks the live file system, so each directory must already exist when the request
            // is made.
            if (overrideRetrievalPath.Exists(x => !string.IsNullOrWhiteSpace(x) && IsSafeDirectoryPath(x) && !Directory.Exists(x)))
            {
                return $"Specified path '{overrideRetrievalPath.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && IsSafeDirectoryPath(x) && !Directory.Exists(x))}' does not exist";
            }

            // Case-insensitive substring match. With an intake root "D:\in", both "D:\in\x" and
            // "D:\in2" match.
            if (!string.IsNullOrEmpty(settings.RootPath) && overrideRetrievalPath.Exists(x => x.Contains(settings.RootPath, StringComparison.InvariantCultureIgnoreCase)))
            {
                return $"Path '{overrideRetrievalPath.FirstOrDefault(x => x.Contains(settings.RootPath, StringComparison.InvariantCultureIgnoreCase))}' is already configured for document intake";
            }

            // Same substring rule against the retrieval root, so overrides must lie outside it.
            if (!string.IsNullOrWhiteSpace(settings.RetrievalRootPath) && overrideRetrievalPath.Exists(x => x.Contains(settings.RetrievalRootPath, StringComparison.InvariantCultureIgnoreCase)))
            {
                return $"Path '{overrideRetrievalPath.FirstOrDefault(x => x.Contains(settings.RetrievalRootPath, StringComparison.InvariantCultureIgnoreCase))}' is already configured for document retrieval";
            }

            if (settings.RetrievalFolders != null)
            {
                // Compares only against other queues, so a queue can post its own existing
                // override again.
                foreach (var queue in settings.RetrievalFolders.Where(x => x.QueueId != queueId))
                {
                    // A path inside another queue's override, or one that holds it, clashes.
                    if(queue.OverrideRetrievalPath != null)
                    if (queue.OverrideRetrievalPath.Exists(x => overrideRetrievalPath.Exists(y => y.StartsWith(x ,StringComparison.InvariantCultureIgnoreCase) || x.StartsWith(y, StringComparison.InvariantCultureIgnoreCase))))
                    {
                        // The message always names the first posted path, even if a later one
                        // caused the clash.
                        return $"Path '{overrideRetrievalPath.FirstOrDefault()}' is already configured for '{queue.QueueName}' Shared Queue";
                    }
                }
            }

            // Checked last, so a second path is reported only after every other check has passed.
            if (overrideRetrievalPath.Count > 1)
            {
                return $"Cannot add more than one override path";
            }

            return null;
        }

        /// <summary>
        /// Rejects blank paths, invalid characters and any "..". GetFullPath runs only for paths
        /// that contain the platform directory separator.
        /// </summary>
        private static bool IsSafeDirectoryPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) ||
                path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || path.Contains(PATHTRAVERSALFORMAT) ||
                (path.Contains(Path.DirectorySeparatorChar) && Path.GetFullPath(path).Contains(PATHTRAVERSALFORMAT)))
            {    
                return false;
            }
            return true;
        }
    }
}
