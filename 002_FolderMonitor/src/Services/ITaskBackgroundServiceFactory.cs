/*
 * Creates a hosted background service that runs task type T, optionally at a given interval.
 */
using FolderMonitor.Tasks;

namespace FolderMonitor.Services;

public interface ITaskBackgroundServiceFactory
{
    ITaskBackgroundService Create<T>(
            TimeSpan? executionInterval = null)
        where T : ITaskAction;
}
