/*
 * Extends the log accessor with retrieval-specific log listing and reading, alongside the
 * inherited general log methods.
 */
using FolderMonitor.Logging.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FolderMonitor.Logging;

public interface IQueueLogFileAccessor : ILogFileAccessor
{
    IEnumerable<LogFileDescriptor> EnumerateRetrievalLogs();
    Task<string> ReadRetrievalLogText(string logName, string categoryId = null);
}
