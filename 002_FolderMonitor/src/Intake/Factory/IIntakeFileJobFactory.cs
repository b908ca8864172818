using FolderMonitor.Intake.Models;

namespace FolderMonitor.Intake.Factory;

/// <summary>Interface for classes that create instances of <see cref="IntakeFileJob"/>.</summary>
public interface IIntakeFileJobFactory
{
    IntakeFileJob CreateForProcessing(IntakeFile file);
    /// <summary>
    /// Error jobs take an explicit identifier rather than generating one.
    /// </summary>
    IntakeFileJob CreateForError(IntakeFile file, string reason, string jobIdentifier);
}
