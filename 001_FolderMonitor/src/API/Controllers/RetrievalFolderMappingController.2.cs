/*
 * Serves the retrieval folder mappings kept in the monitor settings over HTTP, with actions to
 * list them, look one up, add, update, remove and clear. Each action reads the whole settings
 * object from the settings repository, changes its RetrievalFolders list in memory and writes the
 * whole object back. Queue fields and retention settings are not stored on the mapping: reads join
 * them in from the queues repository by queue id. File name patterns are stored with braces around
 * their tokens, served without the braces, and re-braced when an update posts them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FolderMonitor.API.Models;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Data;
using FolderMonitor.Workflow.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using MonitoredFolder = FolderMonitor.API.Models.MonitoredFolder;
using RetrievalFolder = FolderMonitor.Retrieval.Models.RetrievalFolder;
using RetrievalFolderMapping = FolderMonitor.API.Models.RetrievalFolderMapping;

namespace FolderMonitor.API.Controllers
{
    [Route("api/settings/monitoring/folders/retrieval")]
    public class RetrievalFolderMappingController: APIControllerBase
    {
        /// <summary>
        /// Holds the retrieval root path, the intake root path and the RetrievalFolders list that
        /// every action reads and rewrites.
        /// </summary>
        private readonly IRepository<MonitorSettings> settingsRepository;
        /// <summary>
        /// Source of queue definitions, used to add Fields and retention to reads and to build new
        /// mappings.
        /// </summary>
        private readonly IRepository<UserQueues> queuesRepository;

        public RetrievalFolderMappingController(IRepository<MonitorSettings> settingsRepository, IRepository<UserQueues> queuesRepository)
        {
            this.settingsRepository = settingsRepository ?? throw new ArgumentNullException(nameof(settingsRepository));
            this.queuesRepository = queuesRepository ?? throw new ArgumentNullException(nameof(queuesRepository));
        }

        [HttpGet]
        public ActionResult<IEnumerable<RetrievalFolderMapping>> GetFolderMappings()
        {
            var monitorSettings = this.settingsRepository.Read(new MonitorSettings());
            var userQueues = this.queuesRepository.Read(new UserQueues());
            // Select is deferred, so the queue lookups run when the result is serialized. A folder
            // whose queue is no longer stored still appears, with no fields and a default
            // retention setting.
            var retrievalFolderMappings = monitorSettings.RetrievalFolders.Select(f => new RetrievalFolderMapping
            {
                FolderName = f.FolderName,
                QueueId = f.QueueId,
                QueueName = f.QueueName,
                FileNamePattern = string.IsNullOrEmpty(f.FileNamePattern) ? null : f.FileNamePattern.Replace("{", string.Empty).Replace("}", string.Empty),
                IsFlattenFolders = f.IsFlattenFolders,
                Fields = userQueues?.Queues?.FirstOrDefault(q => q.Id == f.QueueId)?.Fields ?? new List<QueueField>(),
                OverrideRetrievalPath = f.OverrideRetrievalPath ?? new List<string>(),
                FolderMonitorRetentionSetting = userQueues?.Queues?.FirstOrDefault(q => q.Id == f.QueueId)?.FolderMonitorRetentionSetting ?? new FolderMonitorRetentionSetting()
            });
            return retrievalFolderMappings;
        }

        [HttpGet("{queueId}")]
        public ActionResult<RetrievalFolderMapping> GetFolderMappings(string queueId)
        {
            var monitorSettings = this.settingsRepository.Read(new MonitorSettings());
            var userQueues = this.queuesRepository.Read(new UserQueues());
            // Retention comes from the stored queue, as in the list endpoint.
            var retrievalFolder = monitorSettings.RetrievalFolders.FirstOrDefault(x => x.QueueId == queueId);
            // An unknown queue id gives 204 No Content, not 404.
            if (retrievalFolder == null)
            {
                return NoContent();
            }

            RetrievalFolderMapping retrievalFolderMapping = new RetrievalFolderMapping()
            {
                FolderName = retrievalFolder.FolderName,
                QueueId = retrievalFolder.QueueId,
                QueueName = retrievalFolder.QueueName,
                FileNamePattern = string.IsNullOrEmpty(retrievalFolder.FileNamePattern) ? null : retrievalFolder.FileNamePattern.Replace("{", string.Empty).Replace("}", string.Empty),
                IsFlattenFolders = retrievalFolder.IsFlattenFolders,
                Fields = userQueues?.Queues?.FirstOrDefault(q => q.Id == retrievalFolder.QueueId)?.Fields ?? new List<QueueField>(),
                OverrideRetrievalPath = retrievalFolder.OverrideRetrievalPath ?? new List<string>(),
                FolderMonitorRetentionSetting = userQueues?.Queues?.FirstOrDefault(q => q.Id == retrievalFolder.QueueId)?.FolderMonitorRetentionSetting ?? new FolderMonitorRetentionSetting()
            };

            return retrievalFolderMapping;
        }
        
        /// <summary>
        /// Works as an upsert. For an existing entry it overwrites the flatten flag and the
        /// pattern, so leaving out fileNamePattern clears it. The pattern is stored exactly as
        /// sent, without the brace handling that the POST action applies.
        /// </summary>
        [HttpPut("{queueId}")]
        public IActionResult AddFolderMapping(
            [FromRoute][BindRequired] string queueId, 
            [FromQuery]bool isFlattenFolders = false,
            [FromQuery]string? fileNamePattern = null
        )
        {
            var monitorSettings = this.settingsRepository.Read(new MonitorSettings());
            // This check runs before the existing-entry branch, so an empty retrieval root also
            // blocks edits to mappings that already exist.
            if (string.IsNullOrWhiteSpace(monitorSettings.RetrievalRootPath))
            {
                return BadRequest(new { message = "Retrieval path is empty. Cannot add queue for retrieval" });
            }
            
            // Matching uses ordinal, case-sensitive equality. SingleOrDefault throws if two
            // entries share the id.
            var retrievalFolder = monitorSettings.RetrievalFolders.SingleOrDefault(f => string.Equals(f.QueueId, queueId));
            if (retrievalFolder != null)
            {
                retrievalFolder.IsFlattenFolders = isFlattenFolders;
                retrievalFolder.FileNamePattern = fileNamePattern;
                this.settingsRepository.Write(monitorSettings);
                return Ok(new RetrievalFolderMapping(retrievalFolder));
            }

            var userQueues = this.queuesRepository.Read(new UserQueues());
            // A new mapping can only be made for a queue that is already in the stored queue list.
            // The RetrievalFolder is built from that queue's data.
            var queue = userQueues.Queues.SingleOrDefault(q => string.Equals(q.Id, queueId));
            if (queue == null)
            {
                return NotFound(new { message = "The requested queue does not exist." });
            }

            retrievalFolder = new RetrievalFolder(queue, isFlattenFolders, fileNamePattern);
            monitorSettings.RetrievalFolders.Add(retrievalFolder);
            this.settingsRepository.Write(monitorSettings);
            return Ok(new RetrievalFolderMapping(retrievalFolder));
        }

        [HttpPost("{queueId}")]
        public IActionResult UpdateFolderMapping(
            [FromRoute][BindRequired] string queueId,
            [FromBody][BindRequired] RetrievalFolderMapping folderMapping)
        {
            var monitorSettings = this.settingsRepository.Read(new MonitorSettings());
            // Validation runs before the lookup, so a bad path gives 400 even when the queue has
            // no mapping. A valid request for an unmapped queue gives 204.
            var result = ValidateOverridePath(monitorSettings, queueId, folderMapping.OverrideRetrievalPath);
            if (!string.IsNullOrWhiteSpace(result))
            {
                return BadRequest(new { message = result });
            }
            
            var retrievalFolder = monitorSettings.RetrievalFolders.SingleOrDefault(f => string.Equals(f.QueueId, queueId));
            if (retrievalFolder != null)
            {
                retrievalFolder.IsFlattenFolders = folderMapping.IsFlattenFolders;
                // GET strips the braces, so each segment that is not blank, a field id or already
                // braced gets them back; a pattern posted back unchanged keeps its tokens.
                retrievalFolder.FileNamePattern = folderMapping.FileNamePattern == null ? null : string.Join("--", folderMapping.FileNamePattern.Split("--").Select(p => string.IsNullOrEmpty(p) || Guid.TryParse(p, out _) || p.StartsWith("{") ? p : "{" + p + "}"));
                // The list is replaced as a whole, so sending null or an empty list removes any
                // override.
                retrievalFolder.OverrideRetrievalPath = folderMapping.OverrideRetrievalPath;
                this.settingsRepository.Write(monitorSettings);
                return Ok(new RetrievalFolderMapping(retrievalFolder));
            }

            return NoContent();
        }

        [HttpDelete("{queueId}")]
        public IActionResult RemoveFolderMapping([FromRoute][BindRequired] string queueId)
        {
            var monitorSettings = this.settingsRepository.Read(new MonitorSettings());
            // SingleOrDefault yields null when no entry matches. The settings are still written
            // and 200 is returned.
            var retrievalFolder = monitorSettings.RetrievalFolders.SingleOrDefault(f => string.Equals(f.QueueId, queueId));
            monitorSettings.RetrievalFolders.Remove(retrievalFolder);
            this.settingsRepository.Write(monitorSettings);
            return Ok();
        }
        
        [HttpDelete]
        public IActionResult ClearFolderMappings()
        {
            var monitorSettings = this.settingsRepository.Read(new MonitorSettings());
            // Only the mappings are removed. The root paths and other monitor settings are kept.
            monitorSettings.RetrievalFolders.Clear();
            this.settingsRepository.Write(monitorSettings);
            return Ok();
        }
        
        /// <summary>
        /// Returns null when the list is acceptable, otherwise the message from the first rule that
        /// fails, checked in the order below. A null or empty list always passes.
        /// </summary>
        private string ValidateOverridePath(MonitorSettings settings, string queueId, List<string> overrideRetrievalPath)
        {
            if (overrideRetrievalPath == null || !overrideRetrievalPath.Any())
            {
                return null;
            }
            
            // Blank entries are rejected here, so the checks after this one can assume non-blank
            // strings.
            if (overrideRetrievalPath.Exists(x => string.IsNullOrWhiteSpace(x) || x.IndexOfAny(Path.GetInvalidPathChars()) >= 0))
            {
                return "Invalid Path";
            }

            // Any extension counts, so "C:\Docs\v1.2" is read as having extension ".2" and is
            // rejected as not a directory.
            if ( overrideRetrievalPath.Exists(x => !string.IsNullOrWhiteSpace(Path.GetExtension(x))) )
            {
                return $"Specified path '{overrideRetrievalPath.FirstOrDefault(x => !string.IsNullOrWhiteSpace(Path.GetExtension(x)))}' must be a directory";
            }

            if (overrideRetrievalPath.Exists(x => !Path.IsPathRooted(x)))
            {
                return $"Specified path '{overrideRetrievalPath.FirstOrDefault(x => !Path.IsPathRooted(x))}' is not an absolute path.";
            }

            // Existence is checked on the file system of the machine running this API.
            if (overrideRetrievalPath.Exists(x =>!string.IsNullOrWhiteSpace(x) && !Directory.Exists(x) ) )
            {
                return $"Specified path '{overrideRetrievalPath.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && !Directory.Exists(x))}' does not exist";
            }
            
            // Contains matches anywhere in the string, ignoring case. With RootPath "D:\Intake",
            // both "D:\Intake\sub" and "E:\copy\D:\Intake" fail this check.
            if (!string.IsNullOrEmpty(settings.RootPath) && overrideRetrievalPath.Exists(x => x.Contains(settings.RootPath, StringComparison.InvariantCultureIgnoreCase)) )
            {
                return $"Path '{overrideRetrievalPath.FirstOrDefault(x => x.Contains(settings.RootPath, StringComparison.InvariantCultureIgnoreCase))}' is already configured for document intake";
            }
            
            if (!string.IsNullOrWhiteSpace(settings.RetrievalRootPath)  && overrideRetrievalPath.Exists(x => x.Contains(settings.RetrievalRootPath, StringComparison.InvariantCultureIgnoreCase)) )
            {
                return $"Path '{overrideRetrievalPath.FirstOrDefault(x => x.Contains(settings.RetrievalRootPath, StringComparison.InvariantCultureIgnoreCase))}' is already configured for document retrieval";
            }   
            
            if (settings.RetrievalFolders != null)
            {
                // The queue's own entry is skipped, so saving the same override twice does not
                // clash with itself. An overlap is found when either path starts with the other,
                // so a new parent of an existing override clashes too.
                foreach (var retrievalFolder in settings.RetrievalFolders.Where(x => x.QueueId != queueId))
                {
                    if (retrievalFolder.OverrideRetrievalPath != null)
                    {
                        if (retrievalFolder.OverrideRetrievalPath.Exists(x =>
                                overrideRetrievalPath.Exists(y => y.StartsWith(x, StringComparison.InvariantCultureIgnoreCase) || x.StartsWith(y, StringComparison.InvariantCultureIgnoreCase))))
                        {
                            return $"Path '{overrideRetrievalPath.FirstOrDefault()}' is already configured for '{retrievalFolder.QueueName}' Shared Queue";
                        }
                    }
                }   
            }

            // The count is checked last, so a two-path request with a bad entry reports that entry
            // first. Only one override per queue is accepted.
            if (overrideRetrievalPath.Count > 1)
            {
                return "Cannot add more than one override path";
            }

            return null;
        }
    }
}
