namespace FolderMonitor.Tasks.Configuration;

/// <summary>Task that refreshes the user's queues from the workflow service.</summary>
public interface IUserQueueUpdateTask : ITaskAction
{
}
