/*
 * Declares three asynchronous steps for running a task action: OnExecute, Execute and
 * OnExecuteCompleted, each taking a cancellation token.
 */
namespace FolderMonitor.Tasks;

/// <summary>Interface for task execution types.</summary>
public interface ITaskExecutor
{
    Task<bool> OnExecute(
        ITaskAction task,
        CancellationToken cancellationToken);

    Task<bool> Execute(
        ITaskAction task,
        CancellationToken cancellationToken);

    Task OnExecuteCompleted(
        ITaskAction task,
        CancellationToken cancellationToken);
}
