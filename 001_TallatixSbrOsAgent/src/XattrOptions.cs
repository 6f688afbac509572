/*
 * Option bits for extended-attribute calls, declared in the global namespace; combine them with
 * bitwise OR.
 */
using System.Diagnostics.CodeAnalysis;

[SuppressMessage("Naming Rules", "SA1300:Element should begin with upper-case letter", Justification = "because this is how Linux API works")]
[SuppressMessage("Naming Rules", "SA1310:Field should not contain underscore", Justification = "because this is how Linux API works")]
[Flags]
internal enum XattrOptions
{
    /// <summary>
    /// Operate on a symbolic link itself, not its target.
    /// </summary>
    XATTR_NOFOLLOW = 1,
    XATTR_SHOWCOMPRESSION = 32,
}
