/*
 * Declares the kinds of log event source, and an accessor that lists log files and asynchronously
 * reads one log's text by name.
 */
using FolderMonitor.Logging.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FolderMonitor.Logging;

public enum LogEventSource
{
    Default,
    System,
    Queue,
    Job
}

public interface ILogFileAccessor
{
    IEnumerable<LogFileDescriptor> EnumerateLogs();
    Task<string> ReadLogText(string logName, string categoryId = null, bool isRetrievalLog = false);
}
