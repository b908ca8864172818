namespace FolderMonitor.Data.Protection;

/// <summary>Interface for classes that encrypt / decrypt data.</summary>
public interface IDataProtectionTransform
{
    string KeyPath { get; }

    bool KeyEncryptionEnabled { get; }

    /// <summary>
    /// Overloads reject null and empty input; string overloads also reject whitespace.
    /// </summary>
    string Unprotect(string value);
    string Protect(string value);

    byte[] Unprotect(byte[] value);
    byte[] Protect(byte[] value);
}
