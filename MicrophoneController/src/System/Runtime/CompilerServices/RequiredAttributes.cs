/*
 * Internal definitions of the NullableContext and Nullable attributes. They carry nullability
 * flags, stored as bytes, on types, members, parameters and return values.
 */
namespace System.Runtime.CompilerServices
{
    using System;

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Struct | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// A single flag that applies to the whole annotated scope.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte flag)
        {
            Flag = flag;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        public NullableAttribute(byte flag)
        {
            // A single flag is stored as a one-element array, so readers always see an array.
            NullableFlags = new[] { flag };
        }

        public NullableAttribute(byte[] flags)
        {
            // The caller's array is stored itself, not a copy.
            NullableFlags = flags;
        }
    }
}
