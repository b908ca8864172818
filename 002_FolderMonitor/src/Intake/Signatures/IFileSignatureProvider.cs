namespace FolderMonitor.Intake.Signatures;

/// <summary>Interface for classes that compute a content fingerprint for a file being submitted to Workflow.</summary>
public interface IFileSignatureProvider
{
    /// <summary>
    /// Takes queue and folder IDs with the path, letting the signature vary by destination.
    /// </summary>
    string Compute(string absoluteFilePath, string queueId, string folderId);
}
