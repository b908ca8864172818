namespace FolderMonitor.Tasks;

/// <summary>Interface for periodic task executor types.</summary>
public interface IPeriodicTaskExecutor
    : ITaskExecutorDecorator
{
    TimeSpan ExecutionInterval { get; set; }
    /// <summary>
    /// Nullable, so an executor that has not run yet reports no time.
    /// </summary>
    DateTime? LastExecution { get; }
}
