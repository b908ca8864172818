/*
 * Numeric values place ArchivePending lowest and Error highest, with Ignored, Pending, Completed
 * and Deferred in between.
 */
namespace FolderMonitor.Intake.Models;

/// <summary>Enumeration of intake statuses.</summary>
public enum IntakeDisposition
{
    Ignored         = -1,

    ArchivePending  = Int32.MinValue,

    Pending         = 0,

    Completed       = 1,

    Deferred        = 2,

    Error           = Int32.MaxValue,
}
