/*
 * Defines two internal attributes that record nullability as bytes: one holds a flag array, the
 * other a single context flag. Neither may be applied twice to a target, and neither is inherited.
 */
using System;
#pragma warning disable 1591

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Event |
        AttributeTargets.Field | AttributeTargets.GenericParameter |
        AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// Wraps the single byte in a one-element array, so NullableFlags has the same shape from
        /// either constructor.
        /// </summary>
        public NullableAttribute(byte value)
        {
            NullableFlags = new byte[] { value };
        }

        /// <summary>
        /// Keeps the given array itself, so passing null leaves NullableFlags null.
        /// </summary>
        public NullableAttribute(byte[] value)
        {
            NullableFlags = value;
        }

        public readonly byte[] NullableFlags;
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Delegate |
        AttributeTargets.Interface | AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public NullableContextAttribute(byte value)
        {
            Flag = value;
        }

        public readonly byte Flag;
    }
}
