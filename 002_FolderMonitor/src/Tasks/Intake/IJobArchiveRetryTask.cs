namespace FolderMonitor.Tasks.Intake;

/// <summary>Task that archives intake jobs left pending archive.</summary>
public interface IJobArchiveRetryTask : ITaskAction
{
}
