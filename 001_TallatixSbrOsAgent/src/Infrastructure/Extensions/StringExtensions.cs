/*
 * String helpers for parsing an unsigned number, collapsing repeated spaces and switching path
 * separators.
 */
using System;
using System.Text.RegularExpressions;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Extensions;

internal static class StringExtensions
{
    /// <summary>
    /// Only literal spaces count, not tabs. For example, "a   b" becomes "a b", and single spaces
    /// are left alone.
    /// </summary>
    private static readonly Regex _trimSpacesRegex = new Regex("[ ]{2,}", RegexOptions.Compiled);

    /// <summary>
    /// Empty, negative or out-of-range text throws here rather than returning a default.
    /// </summary>
    public static ulong GetULongOrThrowException(this string stringValue)
    {
        if (!ulong.TryParse(stringValue, out var result))
        {
            throw new InvalidOperationException("Can't convert value '" + stringValue + "' to ulong");
        }

        return result;
    }

    public static string TrimSpaces(this string value)
    {
        return _trimSpacesRegex.Replace(value, " ");
    }

    public static string ToUnixPath(this string value)
    {
        return value.Replace(@"\", "/");
    }

    public static string ToWindowsPath(this string value)
    {
        return value.Replace("/", "\\");
    }
}
