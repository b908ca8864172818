namespace FolderMonitor.Tasks.Retrieval;

/// <summary>Task that downloads pending retrieval documents.</summary>
public interface IRetrievalTask : ITaskAction
{
}
