/*
 * Linux errno values under their native names; the enum is declared outside any namespace, so it
 * is global, and casing, underscore and duplicate-value analyzer rules are suppressed to match.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

[SuppressMessage("Naming Rules", "SA1300:Element should begin with upper-case letter", Justification = "because this is how Linux API works")]
[SuppressMessage("Naming Rules", "SA1310:Field should notcontain underscore", Justification = "because this is how Linux API works")]
[SuppressMessage("Design", "CA1069:Enums values should not be duplicated", Justification = "because this is how Linux API works")]
internal enum Errno
{
    ERANGE = 34 /*  Math result not representable */
}
