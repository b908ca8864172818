using FolderMonitor.Intake.Models;
using FolderMonitor.Retrieval.Models;
using FolderMonitor.Workflow.Models;

namespace FolderMonitor.Intake;

/// <summary>Interface for classes that track state details about an <see cref="IntakeFolder"/>.</summary>
public interface IFolderStateManager
{
    /// <summary>
    /// One overload per folder kind; children defaults to null when not supplied.
    /// </summary>
    Task Update(IntakeFolder folder, bool enabled, IReadOnlyList<QueueFolder>? children = null);
    Task Update(RetrievalFolder folder, bool enabled, IReadOnlyList<QueueFolder>? children = null);
}
