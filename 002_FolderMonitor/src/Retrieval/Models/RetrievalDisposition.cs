namespace FolderMonitor.Retrieval.Models;

/// <summary>Enumeration of retrieval dispositions.</summary>
public enum RetrievalDisposition
{
    /// <summary>
    /// Implicit values 0 to 3; inserting a member shifts every later number.
    /// </summary>
    Retain,

    Archive,

    Delete,

    Purge
}
