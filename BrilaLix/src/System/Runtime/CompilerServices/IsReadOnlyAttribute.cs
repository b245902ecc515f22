namespace System.Runtime.CompilerServices
{
    /// <summary>
    ///     This is an internal backing attribute used by the compiler.
    ///     It is not intended to be directly public, this serves only to
    ///     support a language-level implementation detail.
    /// </summary>
    internal sealed class IsReadOnlyAttribute : Attribute
    {
    }
}
