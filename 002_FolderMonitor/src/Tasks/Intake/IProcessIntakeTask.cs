namespace FolderMonitor.Tasks.Intake;

/// <summary>Task that submits the files found in the intake folders.</summary>
public interface IProcessIntakeTask : ITaskAction
{
}
