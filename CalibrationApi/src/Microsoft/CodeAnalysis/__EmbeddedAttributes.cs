/*
 * Defines attribute types that record nullable annotations for a target framework that lacks them.
 * EmbeddedAttribute is a bare marker. NullableAttribute stores an array of flag bytes.
 * NullableContextAttribute stores one flag byte for a whole type or method.
 */
namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Polyfill API for nullable attributes not availible in .NET Standard 2.0
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    { }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Polyfill API for nullable attributes not availible in .NET Standard 2.0
    /// </summary>

    [AttributeUsage(AttributeTargets.Class |
                    AttributeTargets.Property |
                    AttributeTargets.Field |
                    AttributeTargets.Event |
                    AttributeTargets.Parameter |
                    AttributeTargets.ReturnValue |
                    AttributeTargets.GenericParameter,
                    AllowMultiple = false,
                    Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// Holds one byte per annotated position; the single-byte constructor wraps its flag in a
        /// one-element array.
        /// </summary>
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte flag)
        {
            NullableFlags = new byte[] { flag };
        }

        public NullableAttribute(byte[] flags)
        {
            // The caller's array is stored as it is, without a copy, so later changes to that
            // array show through this field.
            NullableFlags = flags;
        }

    }

    [AttributeUsage(AttributeTargets.Class |
                    AttributeTargets.Struct |
                    AttributeTargets.Method |
                    AttributeTargets.Interface |
                    AttributeTargets.Delegate,
                    AllowMultiple = false,
                    Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Holds one flag for the whole attributed class, struct, method, interface or delegate,
        /// and is set only in the constructor.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte flag)
        {
            Flag = flag;
        }
    }
}
