/*
 * Serves log files over HTTP: one action merges the system, queue and retrieval-queue logs from
 * two injected accessors into one sorted list, and the other returns one file's text. The route's
 * type segment picks which accessor and read method handle a content request. Line breaks in the
 * text are turned into HTML breaks before it is returned, and a missing file becomes a 404.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FolderMonitor.Data;
using FolderMonitor.Logging;
using FolderMonitor.Configuration.Models;
using FolderMonitor.Retrieval.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using FolderMonitor.API.Models;
using FolderMonitor.Logging.Models;

namespace FolderMonitor.API.Controllers
{
    [Route("api/logs")]
    public class LogsController : APIControllerBase
    {
        private readonly ISystemLogFileAccessor systemLogs;
        private readonly IQueueLogFileAccessor queueLogs;

        public LogsController(ISystemLogFileAccessor systemLogs, IQueueLogFileAccessor queueLogs)
        {
            // Both accessors are required, so a missing registration fails when the controller is
            // built rather than on the first request.
            this.systemLogs = systemLogs ?? throw new ArgumentNullException(nameof(systemLogs));
            this.queueLogs = queueLogs ?? throw new ArgumentNullException(nameof(queueLogs));
        }

        /// <summary>
        /// Gets all log files.
        /// </summary>
        [HttpGet]
        public ActionResult<IEnumerable<LogFile>> GetLogFiles()
        {
            // System logs come first, then queue logs and retrieval-queue logs, each tagged with
            // its type so the client can request its content later.
            var systemLogFiles = systemLogs.EnumerateLogs().Select(l => new LogFile(l, LogFileTypes.System)).ToList();
            systemLogFiles = systemLogFiles.Concat(queueLogs.EnumerateLogs().Select(l => new LogFile(l, LogFileTypes.Queue))).ToList();
            systemLogFiles = systemLogFiles.Concat(queueLogs.EnumerateRetrievalLogs().Select(l => new LogFile(l, LogFileTypes.RetrievalQueue))).ToList();
            // The list is sorted by the numeric value of Type, highest first. Within a type it is
            // sorted by category name, with a null name ordered as an empty string so it sorts
            // first. Within a category the newest file comes first.
            systemLogFiles = systemLogFiles.OrderByDescending(f => f.Type)
                                           .ThenBy(f => f.CategoryName ?? string.Empty)
                                           .ThenByDescending(f => f.LastModified).ToList();
            return systemLogFiles;
        }

        /// <summary>
        /// Gets log file content.
        /// </summary>
        [HttpGet("{type}/{name}")]
        [HttpGet("{type}/{categoryId}/{name}")]
        [Produces("application/text")]
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        public async Task<IActionResult> GetLogFileContent([BindRequired][FromRoute] LogFileTypes type, [BindRequired][FromRoute] string name, [FromRoute] string categoryId)
        {
            // Only FileNotFoundException is turned into a 404. Other exceptions from the accessors
            // or from the default branch are not handled here.
            try
            {
                switch (type)
                {
                    case LogFileTypes.System:
                        // categoryId is null when the shorter route without a category segment
                        // matched.
                        var systemLogContent = await systemLogs.ReadLogText(name, categoryId, false);
                        // Only CRLF pairs are replaced. For example, "a\r\nb" becomes
                        // "a<br><br>b", but a lone "\n" is left unchanged.
                        systemLogContent = systemLogContent.Replace("\r\n", "<br><br>");
                        return Content(systemLogContent, "application/text");

                    case LogFileTypes.Queue:
                        var queueLogContent = await queueLogs.ReadLogText(name, categoryId, false);
                        queueLogContent = queueLogContent.Replace("\r\n", "<br><br>");
                        return Content(queueLogContent, "application/text");
                    case LogFileTypes.RetrievalQueue:
                        // Retrieval-queue logs use their own read method on the queue accessor,
                        // and it takes no third argument.
                        var rqueueLogContent = await queueLogs.ReadRetrievalLogText(name, categoryId);
                        rqueueLogContent = rqueueLogContent.Replace("\r\n", "<br><br>");
                        return Content(rqueueLogContent, "application/text");

                    default:
                        // Any type value other than the three handled members throws.
                        throw new ArgumentOutOfRangeException(nameof(type), type, null);
                }
            }
            catch (FileNotFoundException)
            {
                return NotFound();
            }
        }
    }
}
