namespace FolderMonitor.Tasks;

/// <summary>Interface for task types.</summary>
public interface ITaskAction
{
    /// <summary>
    /// Implementations should observe the token so the host can stop them.
    /// </summary>
    Task Execute(CancellationToken cancellationToken);
}
