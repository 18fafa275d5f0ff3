/*
 * Declares the two attribute types the C# compiler writes into metadata to record nullable
 * reference type annotations. NullableAttribute describes the nullability of a single type use.
 * NullableContextAttribute sets a default for a whole type or method, which members apply unless
 * they carry their own NullableAttribute.
 */
namespace System.Runtime.CompilerServices
{
    #pragma warning disable CS8019
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;

    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false )]
    [EditorBrowsable( EditorBrowsableState.Never )]
    [DebuggerNonUserCode]
    [CompilerGenerated]
    sealed class NullableAttribute : Attribute
    {
        [SuppressMessage( "Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays" )]
        public readonly byte[] NullableFlags;

        public NullableAttribute( byte c )
        {
            // A single byte applies the same nullability to the whole type.
            this.NullableFlags = new byte[] { c };
        }

        public NullableAttribute( byte[] c )
        {
            // The caller's array is stored directly.
            this.NullableFlags = c;
        }
    }

    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Delegate | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false )]
    [EditorBrowsable( EditorBrowsableState.Never )]
    [DebuggerNonUserCode]
    [CompilerGenerated]
    sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Uses the same byte values as NullableFlags.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute( byte c )
        {
            this.Flag = c;
        }
    }
}
