using FolderMonitor.Intake.Models;

namespace FolderMonitor.Intake;

/// <summary>Interface for classes that copy files to a shared location on disk.</summary>
public interface IJobIntakeProcessor
{
    /// <summary>
    /// Returns the job created for the file; awaiting it completes the copy.
    /// </summary>
    Task<IntakeFileJob> Process(IntakeFile file);
}
