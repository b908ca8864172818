namespace FolderMonitor.Tasks;

/// <summary>Interface for task execution types that want to extend / alter an inner <see cref="ITaskExecutor"/>.</summary>
public interface ITaskExecutorDecorator
    : ITaskExecutor
{
    /// <summary>
    /// The inner executor being wrapped; it may itself be a decorator.
    /// </summary>
    ITaskExecutor Executor { get; }
}
