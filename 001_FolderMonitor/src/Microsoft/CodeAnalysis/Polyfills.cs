/*
 * Declares internal copies of the attribute types that C# nullable reference annotations rely on,
 * for targets whose libraries lack them; all three are sealed and internal, so they stay visible
 * only inside this assembly.
 */
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}

namespace System.Runtime.CompilerServices
{
    using System;

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;
        public NullableContextAttribute(byte f) => Flag = f;
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;
        /// <summary>
        /// Wraps a single flag in a one-element array, so NullableFlags has the same array shape
        /// from both constructors.
        /// </summary>
        public NullableAttribute(byte f) => NullableFlags = new byte[] { f };
        public NullableAttribute(byte[] f) => NullableFlags = f;
    }
}
