namespace FolderMonitor.Configuration.Models;

/// <summary>Enumeration of monitored folder kinds.</summary>
public enum MonitoredFolderType
{
    /// <summary>
    /// Explicit values keep numeric identity stable if members are reordered.
    /// </summary>
    Intake = 0,

    Retrieval = 1,
}
