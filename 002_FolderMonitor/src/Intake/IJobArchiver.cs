using FolderMonitor.Intake.Models;

namespace FolderMonitor.Intake;

/// <summary>Interface for classes that will remove an intake file from the consideration list after Submission completes.</summary>
public interface IJobArchiver
{
    /// <summary>
    /// Asynchronous; await the flag before treating the job as archived.
    /// </summary>
    Task<bool> Process(IntakeFileJob file);
}
