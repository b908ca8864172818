using FolderMonitor.Intake.Models;

namespace FolderMonitor.Intake.Filters;

/// <summary>Interface for classes that check <see cref="IntakeFile"/> instances to see if they are candidates for processing.</summary>
public interface IFileFilter
{
    /// <summary>
    /// Evaluates one file; the result says whether it stays a candidate.
    /// </summary>
    FileFilterResult Evaluate(IntakeFile file);
}
