/*
 * Finds each instance field and each readable and writable property, public or not, that carries
 * ProtectedDataAttribute and is typed string or byte[]. Each such value is replaced in place with
 * its protected or unprotected form. Apply enumerates those members on the runtime type, reads
 * each value, passes it through the injected transform, and writes the result back.
 */
using System.Reflection;

namespace FolderMonitor.Data.Protection;

/// <summary>Concrete implementation of <see cref="IProtectedDataFilter"/> that uses reflection to locate data marked with <see cref="ProtectedDataAttribute"/>.</summary>
public class ReflectionProtectedDataFilter : IProtectedDataFilter
{
    /// <summary>
    /// Covers instance members only, public and non-public, so static members are never
    /// transformed.
    /// </summary>
    private const BindingFlags BindingFlags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

    private readonly IDataProtectionTransform _transform;

    public ReflectionProtectedDataFilter(
        IDataProtectionTransform transform)
    {
        _transform = transform ?? throw new ArgumentNullException(nameof(transform));
    }

    /// <summary>
    /// Fields come first, then properties. Properties must have both a getter and a setter, because
    /// the transformed value is written back. UserSettings.ApiKey, a string property with get and
    /// set, qualifies.
    /// </summary>
    private static IEnumerable<MemberInfo> EnumerateMembers(
        IReflect type) =>
        [
            .. type.GetFields(BindingFlags)
                .Where(f => f.GetCustomAttribute<ProtectedDataAttribute>() != null)
                .Where(f => f.FieldType == typeof(string) || f.FieldType == typeof(byte[]))
                .Cast<MemberInfo>(),
            .. type.GetProperties(BindingFlags)
                .Where(p => p.CanRead && p.CanWrite)
                .Where(p => p.GetCustomAttribute<ProtectedDataAttribute>() != null)
                .Where(f => f.PropertyType == typeof(string) || f.PropertyType == typeof(byte[])),
        ];

    private object GetValue(
            object obj,
            MemberInfo item)
    {
        return item switch
        {
            FieldInfo field => field.GetValue(obj)!,
            PropertyInfo property => property.GetValue(obj)!,
            _ => throw new ArgumentException("Item is not of a supported type.", nameof(item)),
        };
    }

    /// <summary>
    /// Any direction other than Protect unprotects. A null value matches neither type pattern and
    /// ends in the unsupported-type exception.
    /// </summary>
    private object TransformValue(
            object value,
            TransformDirection direction)
    {
        return value switch
        {
            string stringValue => direction switch
            {
                TransformDirection.Protect => _transform.Protect   (stringValue),
                _                          => _transform.Unprotect (stringValue),
            },
            byte[] byteValue => direction switch
            {
                TransformDirection.Protect => _transform.Protect   (byteValue),
                _                          => _transform.Unprotect (byteValue),
            },
            _ => throw new ArgumentException("Value is not of a supported type.", nameof(value)),
        };
    }

    private void SetValue(
            object obj,
            MemberInfo item,
            object value)
    {
        switch (item)
        {
            case FieldInfo field:
                field.SetValue(obj, value);
                break;
            case PropertyInfo property:
                property.SetValue(obj, value);
                break;
            default:
                throw new ArgumentException("Item is not of a supported type.", nameof(item));
        }
    }

    public void Apply(
        object obj,
        TransformDirection direction)
    {
        if (obj == null)
        {
            throw new ArgumentNullException(nameof(obj));
        }

        // The runtime type is used, so marked members declared on a derived class are included.
        // Members are looked up again by reflection on every call.
        foreach (var item in EnumerateMembers(obj.GetType()))
        {
            var value = GetValue(obj, item);
            var transformed = TransformValue(value, direction);

            // Each member is written back before the next is read. If a later transform throws,
            // earlier members stay already transformed.
            SetValue(obj, item, transformed);
        }
    }
}
