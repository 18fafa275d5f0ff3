/*
 * Declares the compiler's marker attribute for embedded types, itself marked embedded.
 */
namespace Microsoft.CodeAnalysis
{
    [global::Microsoft.CodeAnalysis.EmbeddedAttribute]
    sealed class EmbeddedAttribute : global::System.Attribute
    {
    }

}
