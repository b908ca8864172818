/*
 * Serves the REST endpoints that list, add, remove and clear the links between intake folders and
 * workflow queues. Each action reads the whole MonitorSettings from the settings repository,
 * changes its IntakeFolders list and writes the whole object back, so the list is the single place
 * these links are kept. Adding a link also reads the user's queues, because the new IntakeFolder
 * is built from the matching queue rather than from request data. Responses use
 * API.Models.FolderMapping, which copies only the folder name, queue id and queue name.
 */
#region Using Directives

using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

using FolderMonitor.Data;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Intake.Models;

#endregion

namespace FolderMonitor.API.Controllers
{
    [Route("api/settings/monitoring/folders")]
    public class FolderMappingController : APIControllerBase
    {
        readonly IRepository<MonitorSettings> settingsRepository;
        readonly IRepository<UserQueues> queuesRepository;
        
        public FolderMappingController(IRepository<MonitorSettings> settingsRepository, IRepository<UserQueues> queuesRepository)
        {
            // Both repositories are required; a missing one fails at construction rather than on
            // the first request.
            this.settingsRepository     = settingsRepository    ?? throw new ArgumentNullException("settingsRepository");
            this.queuesRepository       = queuesRepository      ?? throw new ArgumentNullException("queuesRepository");
        }

        [HttpGet()]
        public ActionResult<IEnumerable<API.Models.FolderMapping>> GetFolderMappings()
        {
            MonitorSettings settings = settingsRepository.Read(new MonitorSettings());
            return new ActionResult<IEnumerable<API.Models.FolderMapping>>
                (
                    settings.IntakeFolders.Select((f) =>
                        new API.Models.FolderMapping
                            {
                                FolderName  = f.FolderName,
                                QueueId     = f.QueueId,
                                QueueName   = f.QueueName
                            }
                    )
                );
        }

        [HttpPut("{queueId}")]
        public IActionResult AddFolderMapping([BindRequired, FromRoute] string queueId)
        {
            MonitorSettings settings = settingsRepository.Read(new MonitorSettings());
            // A queue cannot be linked until a root location is set.
            if (string.IsNullOrWhiteSpace(settings.RootPath))
                return this.BadRequest(new { Message = "Cannot configure the Queue. Root Location is empty." });

            // SingleOrDefault throws if two folders share this queue id, so the list is expected
            // to hold at most one folder per queue.
            IntakeFolder mappedFolder = settings.IntakeFolders.SingleOrDefault((f) => string.Equals(f.QueueId, queueId));
            // An existing link is returned as it is and nothing is written, so repeating the same
            // PUT gives the same result.
            if (mappedFolder != null)
                return Ok(new API.Models.FolderMapping(mappedFolder));

            UserQueues userQueues   = queuesRepository.Read(new UserQueues());
            // The queue id must name one of the user's queues; a missing one gives 404 and leaves
            // the settings unchanged.
            Workflow.Models.Queue q = userQueues.Queues.SingleOrDefault((_) => string.Equals(_.Id, queueId));
            if (q == null)
                return this.NotFound("The requested queue does not exist.");

            mappedFolder = new IntakeFolder(q);
            settings.IntakeFolders.Add(mappedFolder);

            // The settings are written only after the new folder has been added, so a failed
            // lookup above never writes.
            settingsRepository.Write(settings);
            return Ok(new API.Models.FolderMapping(mappedFolder));
        }

        [HttpDelete("{queueId}")]
        public IActionResult RemoveFolderMapping([BindRequired, FromRoute] string queueId)
        {
            MonitorSettings settings = settingsRepository.Read(new MonitorSettings());
            IntakeFolder folder = settings.IntakeFolders.SingleOrDefault((_) => string.Equals(_.QueueId, queueId));

            // Ok is returned whether or not a link for this queue was found.
            settings.IntakeFolders.Remove(folder);

            settingsRepository.Write(settings);
            return Ok();
        }

        [HttpDelete()]
        public IActionResult ClearFolderMappings()
        {
            MonitorSettings settings = settingsRepository.Read(new MonitorSettings());
            // All links are removed, whatever their queues, before the settings are written back.
            settings.IntakeFolders.Clear();

            settingsRepository.Write(settings);
            return Ok();
        }
    }
}
