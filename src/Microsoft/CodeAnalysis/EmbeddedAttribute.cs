namespace Microsoft.CodeAnalysis
{
    using System;

    /// <summary>
    /// The compiler emits <see cref="EmbeddedAttribute"/> to types being embedded from a referenced assembly.
    /// </summary>
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
        /// <summary>
        /// Marks a type as embedded in this assembly rather than taken from a referenced one.
        /// </summary>
        public EmbeddedAttribute() { }
    }
}
