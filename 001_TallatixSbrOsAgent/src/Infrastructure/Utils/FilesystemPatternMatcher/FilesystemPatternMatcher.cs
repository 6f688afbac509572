/*
 * Match checks a path against a wildcard pattern by building an anchored regex once per pattern
 * and subdirectory switch, then reusing it from a thread-safe cache. On Windows both inputs are
 * lowercased first. Any failure other than PatternMatcherException is wrapped in one that names
 * the pattern and path.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Utils.FilesystemPatternMatcher;

/// <summary>
/// Turns wildcard patterns into anchored regular expressions and caches them by pattern string
/// and subdirectory switch.
/// </summary>
internal class FilesystemPatternMatcher
{
    /// <summary>
    /// Entries are never removed, so the cache grows with each distinct pair of pattern and switch.
    /// </summary>
    private readonly ConcurrentDictionary<(string, bool), Regex> _regexCache = new();

    public bool Match(string pattern, string path, bool withSubDir)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(path);

        try
        {
            // Windows paths are case-insensitive, so the pattern and the path are both lowercased.
            // The lowercased pattern, with withSubDir, is also the cache key.
            if (OperatingSystem.IsWindows())
            {
                pattern = pattern.ToLower();
                path = path.ToLower();
            }

            return MatchRegex(pattern, path, withSubDir);
        }
        catch (Exception e) when (e is not PatternMatcherException)
        {
            throw new PatternMatcherException(pattern, path, e);
        }
    }

    private bool MatchRegex(string pattern, string path, bool withSubDir)
    {
        var regex = _regexCache.GetOrAdd((pattern, withSubDir), _ =>
        {
            // Escaped \* and \? become control-character placeholders so that Regex.Escape and the
            // wildcard steps leave them alone; they come back as literal regex escapes at the end.
            var result = pattern
                .Replace("\\*", "\0")
                .Replace("\\?", "\u0001")
                .Replace("*", "\u0002")
                .Replace("?", "\u0003");

            result = Regex.Escape(result)
                .Replace("\u0002", "*")
                .Replace("\u0003", "?")
                .Replace("?", ".")
                .Replace("**/", "\u0004")
                .Replace("*", "[^/]*")
                .Replace("\u0004", "**/")
                .Replace("**/", ".*")
                .Replace("\0", "\\*")
                .Replace("\u0001", "\\?");

            // With withSubDir, one optional extra segment ending in a slash may follow, so "src/"
            // also matches "src/lib/".
            result += withSubDir ? "([^/]*/)?" : "";
            result = "^" + result + "$";
            return new Regex(result, RegexOptions.Compiled);
        });

        var match = regex.Match(path);
        return match.Success;
    }
}

internal class PatternMatcherException : Exception
{
    public PatternMatcherException(string pattern, string path, Exception innerException) :
        base($"Exception for pattern: '{pattern}' and path '{path}'", innerException)
    {
    }
}
