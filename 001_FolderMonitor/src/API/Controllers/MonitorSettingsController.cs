/*
 * Reads and updates the stored monitoring settings through a repository. GET wraps the stored
 * record in the Monitoring API model. PUT runs a series of checks on the intake and retrieval root
 * paths and returns 400 with a message at the first check that fails. It then copies selected
 * fields onto the stored record and writes it back. An empty path skips every check, so either
 * root can be cleared.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using FolderMonitor.Data;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Retrieval.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using FolderMonitor.API.Models;

namespace FolderMonitor.API.Controllers
{
    [Route("api/settings/monitoring")]
    public class MonitorSettingsController : APIControllerBase
    {
        private readonly IRepository<MonitorSettings> settingsRepository;

        public MonitorSettingsController(IRepository<MonitorSettings> settingsRepository)
        {
            this.settingsRepository = settingsRepository ?? throw new ArgumentNullException(nameof(settingsRepository));
        }

        /// <summary>
        /// Gets monitoring settings.
        /// </summary>
        [HttpGet]
        public ActionResult<Monitoring> GetMonitoringSettings()
        {
            // The repository is read with a new MonitorSettings instance as its argument. The
            // result is mapped to the API model for the response.
            var monitorSettings = settingsRepository.Read(new MonitorSettings());
            return new Monitoring(monitorSettings);
        }

        /// <summary>
        /// Updates monitoring settings.
        /// </summary>
        [HttpPut]
        public IActionResult UpdateMonitoringSettings([FromBody][BindRequired] Monitoring updatedSettings)
        {
            // A path whose last segment has an extension is treated as a file and rejected. For
            // example, C:\data\in.txt is rejected, and so is C:\data\v1.2, because its extension
            // is ".2".
            if (!string.IsNullOrEmpty(updatedSettings.RetrievalRootPath) && !string.IsNullOrWhiteSpace(Path.GetExtension(updatedSettings.RetrievalRootPath)) ||
                !string.IsNullOrEmpty(updatedSettings.RootPath) && !string.IsNullOrWhiteSpace(Path.GetExtension(updatedSettings.RootPath)))
            {
                return BadRequest(new { message = "Specified path must be a directory" });
            }

            // The path is rejected if it contains any character from Path.GetInvalidPathChars.
            if ((!string.IsNullOrEmpty(updatedSettings.RetrievalRootPath) && updatedSettings.RetrievalRootPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0) ||
                (!string.IsNullOrEmpty(updatedSettings.RootPath) && updatedSettings.RootPath.IndexOfAny(Path.GetInvalidPathChars()) >= 0))
            {
                return BadRequest(new { message = "Invalid Path" });
            }

            // Relative paths such as data\in are rejected, so a setting never depends on the
            // service's working directory.
            if ((!string.IsNullOrEmpty(updatedSettings.RetrievalRootPath) && !Path.IsPathRooted(updatedSettings.RetrievalRootPath)) ||
                (!string.IsNullOrEmpty(updatedSettings.RootPath) && !Path.IsPathRooted(updatedSettings.RootPath)))
            {
                return BadRequest(new { message = "Specified path is not an absolute path" });
            }

            // The directory must already exist on the machine running the service at the time of
            // the request.
            if ((!string.IsNullOrEmpty(updatedSettings.RetrievalRootPath) && !Directory.Exists(updatedSettings.RetrievalRootPath)) ||
                (!string.IsNullOrEmpty(updatedSettings.RootPath) && !Directory.Exists(updatedSettings.RootPath)))
            {
                return BadRequest(new { message = "Specified directory doesn't exist" });
            }

            // The overlap check only runs when both roots are set. It compares case-insensitive
            // substrings anywhere in the path, not path segments. For example, RootPath C:\in and
            // RetrievalRootPath C:\in\out are rejected, and so are C:\in and C:\inbox.
            if (!string.IsNullOrEmpty(updatedSettings.RetrievalRootPath) && !string.IsNullOrEmpty(updatedSettings.RootPath))
            {
                if (updatedSettings.RetrievalRootPath.Equals(updatedSettings.RootPath, StringComparison.InvariantCultureIgnoreCase) ||
                    updatedSettings.RetrievalRootPath.Contains(updatedSettings.RootPath, StringComparison.InvariantCultureIgnoreCase) ||
                    updatedSettings.RootPath.Contains(updatedSettings.RetrievalRootPath, StringComparison.InvariantCultureIgnoreCase))
                {
                    return BadRequest(new { message = "Cannot have same path for Intake and Outbound" });
                }
            }

            // The stored record is loaded so that fields this request does not carry, such as the
            // retrieval folders, are kept when it is written back.
            MonitorSettings exitingSettings = settingsRepository.Read(new MonitorSettings());
            // A folder with a null OverrideRetrievalPath is skipped. For the other folders, any
            // override entry that contains either new root, ignoring case, rejects the update.
            if (exitingSettings.RetrievalFolders != null && exitingSettings.RetrievalFolders.Count > 0)
            {
                foreach (var retrievalFolder in exitingSettings.RetrievalFolders)
                {
                    if ((retrievalFolder.OverrideRetrievalPath != null && !string.IsNullOrEmpty(updatedSettings.RootPath) &&
                         retrievalFolder.OverrideRetrievalPath.Exists(x => x.Contains(updatedSettings.RootPath, StringComparison.InvariantCultureIgnoreCase))) ||
                        (retrievalFolder.OverrideRetrievalPath != null && !string.IsNullOrEmpty(updatedSettings.RetrievalRootPath) &&
                         retrievalFolder.OverrideRetrievalPath.Exists(x => x.Contains(updatedSettings.RetrievalRootPath, StringComparison.InvariantCultureIgnoreCase))))
                    {
                        return BadRequest(new { message = "Specified path is already configured for Retrieval Download" });
                    }
                }
            }

            // Only these five fields are taken from the request. The banner is always cleared on a
            // successful update.
            exitingSettings.Enabled = updatedSettings.Enabled;
            exitingSettings.RootPath = updatedSettings.RootPath;
            exitingSettings.IntakeMaxFileSize = updatedSettings.IntakeMaxFileSize;
            exitingSettings.FileExtensions = updatedSettings.FileExtensions;
            exitingSettings.RetrievalRootPath = updatedSettings.RetrievalRootPath;
            exitingSettings.Banner = null;

            // The write is reached only after every validation above has passed, so a rejected
            // request leaves the stored settings unchanged.
            settingsRepository.Write(exitingSettings);

            return Ok();
        }
    }
}
