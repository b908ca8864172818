/*
 * Creates Serilog loggers at system, queue and job scope. Retrieval folders get their own queue
 * overload with an optional path index.
 */
using FolderMonitor.Configuration.Models;
using FolderMonitor.Intake.Models;
using FolderMonitor.Retrieval.Models;
using Serilog;

namespace FolderMonitor.Logging;

/// <summary>Interface for classes that create <see cref="ILogger"/> instances.</summary>
public interface ILogFactory
{
    ILogger CreateSystem();
    ILogger CreateQueue(MonitoredFolder folder);
    ILogger CreateJob(IntakeFileJob job);
    ILogger CreateQueue(RetrievalFolder folder, int? pathIndex = null);
}
