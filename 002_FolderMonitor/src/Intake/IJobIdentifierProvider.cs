using FolderMonitor.Intake.Models;

namespace FolderMonitor.Intake;

/// <summary>Interface for classes that can be used to create a unique identifier from an intake file.</summary>
public interface IJobIdentifierProvider
{
    /// <summary>
    /// The identifier is what IJobManager.CheckPending uses to tell jobs apart.
    /// </summary>
    string Generate(IntakeFile file);
}
