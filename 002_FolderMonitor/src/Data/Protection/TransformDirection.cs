namespace FolderMonitor.Data.Protection;

/// <summary>Enumeration of data protection directions.</summary>
public enum TransformDirection
{
    Protect = 0,

    /// <summary>
    /// The reflection filter treats any value other than Protect as Unprotect.
    /// </summary>
    Unprotect = 1,
}
