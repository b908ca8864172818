namespace FolderMonitor.Data.Protection;

/// <summary>Interface for classes that apply a <see cref="IDataProtectionTransform"/> to the protected members of an object.</summary>
public interface IProtectedDataFilter
{
    /// <summary>
    /// Mutates obj in place; direction selects whether marked members are protected or unprotected.
    /// </summary>
    void Apply(object obj, TransformDirection direction);
}
