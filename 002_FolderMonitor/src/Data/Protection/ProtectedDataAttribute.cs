namespace FolderMonitor.Data.Protection;

/// <summary>Attribute to mark string members that need protection by a <see cref="IDataProtectionTransform"/>.</summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class ProtectedDataAttribute : Attribute
{
    /// <summary>
    /// Ignored unless the member is a string or byte array; properties also need a getter and
    /// setter.
    /// </summary>
    public ProtectedDataAttribute()
    {
    }
}
