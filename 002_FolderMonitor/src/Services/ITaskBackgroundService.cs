using Microsoft.Extensions.Hosting;

namespace FolderMonitor.Services;

/// <summary>Interface for background services that run <see cref="Tasks.ITaskAction"/> instances on a periodic basis.</summary>
public interface ITaskBackgroundService : IHostedService
{
    bool IsRunning { get; }
    /// <summary>
    /// Nullable, so a service that has not started or stopped reports no time.
    /// </summary>
    DateTime? StartTime { get; }
    DateTime? StopTime { get; }
}
