using FolderMonitor.Configuration.Models;
using FolderMonitor.Intake.Models;

namespace FolderMonitor.Intake;

/// <summary>Interface for classes that monitor folders for items to process.</summary>
public interface IFolderFileMonitor
{
    /// <summary>
    /// Takes the base folder type so either folder kind can be passed.
    /// </summary>
    IEnumerable<IntakeFile> EnumerateFiles(MonitoredFolder folder);
}
