/*
 * Turns a backup policy's include and exclude rules into scan inputs: exclude pairs of a directory
 * and a match value taken from file ranges, and a list of directories to walk, each with its
 * include pairs. Only the filter shapes handled here are accepted, and any other shape throws
 * NotImplementedException, so one unsupported rule fails the whole policy. Include directories are
 * checked against a per-OS path pattern and, on Windows, converted to forward slashes. Each one is
 * then cut back to the deepest folder before any wildcard, and a wildcard drive letter is expanded
 * to real drives.
 */
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsServer.Models;
using System.Text.RegularExpressions;

namespace Tallatix.Sbr.OsAgent.Services.BackupService
{
    internal static class Helpers
    {
        /// <summary>
        /// Captures the longest leading run of whole folders free of '*' and '?': an optional root
        /// '/' or drive (a letter, '*' or '?' followed by ':'), then segments, ending on a '/' or
        /// the string end. Each segment is atomic, so a segment holding a wildcard is dropped whole
        /// and the match backs up to the previous '/'. Example: '/home/do*c/x' matches '/home/'.
        /// </summary>
        private static readonly Regex ExtractDirectoryForScanRegex = new("^(?<root_or_drive_letter>/|(?<drive_letter>[a-zA-Z\\*\\?]:))?(?>(?<any_folder_without_special_characters>/?[^/*?]*))*(?<must_ends_with_folder_or_end>/|$)", RegexOptions.Compiled);
        /// <summary>
        /// Windows form with backslashes, as written in the policy: a drive letter or wildcard, a
        /// colon, then segments without &lt;&gt;:"%| or line breaks, and an optional trailing
        /// backslash.
        /// </summary>
        private static readonly Regex WindowsCorrectPathRegex = new("^[a-zA-Z\\*\\?]:(\\\\[^<>:\"%|\\\\/\\r\\n]+)*\\\\?$", RegexOptions.Compiled);
        /// <summary>
        /// Absolute path of '/'-led segments with an optional trailing '/'; a bare '/' does not
        /// match. The macOS variant below also forbids ':' inside a segment.
        /// </summary>
        private static readonly Regex LinuxCorrectPathRegex = new("^(\\/[^\\/\\\\$\\0\\r\\n]+)+(\\/?)$", RegexOptions.Compiled);
        private static readonly Regex MacCorrectPathRegex = new("^(\\/[^\\/\\\\:$\\0\\r\\n]+)+(\\/?)$", RegexOptions.Compiled);

        /// <summary>
        /// A null Excludes list counts as empty. Only File ranges that have filters are used, and
        /// each filter yields one pair per condition; unlike GetDirectoriesToScan, the filter Type
        /// is not checked here.
        /// </summary>
        public static List<RulePair> ExtractExcludesFromBackupPolicy(NextTaskResponseBackupPolicyDTO backupPolicy)
        {
            if (backupPolicy.Rules is null)
            {
                return Array.Empty<RulePair>().ToList();
            }

            return backupPolicy.Rules
                .Select(s => s.Excludes).SelectMany(s => s ?? Array.Empty<BackupRuleRangeDTO>().ToList())
                .Where(w => w.Type == BackupRuleRangeType.File)
                .Where(s => s.Filters != null)
                .SelectMany(s => s.Filters!, (d, f) => {
                    if (d.Directory is null)
                    {
                        throw new NotImplementedException("Missing directory for exclude rule");
                    }
                    else if(f.Conditions is null)
                    {
                        throw new NotImplementedException($"Missing filter rule condition for directory '{d.Directory}'");
                    }
                    else if (f.Conditions.Any(w => w.Comparator != BackupRuleFilterComparator.Contains))
                    {
                        // The first condition with another comparator is the one reported.
                        throw new NotImplementedException($"Filter rule comparator '{f.Conditions.First(w => w.Comparator != BackupRuleFilterComparator.Contains).Comparator}' is not implemented yet");
                    }

                    if (OperatingSystem.IsWindows())
                    {
                        // Writes the converted path back into the DTO, so later readers of the
                        // same policy see the forward-slash form.
                        d.Directory = d.Directory.ToUnixPath();
                    }

                    // Example: directory 'C:/Temp/' with conditions '.tmp' and '.log' gives
                    // ('C:/Temp', '.tmp') and ('C:/Temp', '.log').
                    return f.Conditions.Select(s => new RulePair(d.Directory.TrimEnd('/'), s.Value)).ToList();
                })
                .SelectMany(s => s)
                .ToList();
        }

        /// <summary>
        /// Each Directory include range must carry exactly one Regex filter, and all of its
        /// conditions must use Contains. Otherwise the whole call throws.
        /// </summary>
        public static List<BackupService.DirectoryWithIncludes> GetDirectoriesToScan(NextTaskResponseBackupPolicyDTO backupPolicy)
        {
            if (backupPolicy.Rules is null)
            {
                return Array.Empty<BackupService.DirectoryWithIncludes>().ToList();
            }

            IEnumerable<BackupRuleRangeDTO>? ranges = backupPolicy.Rules
                .Where(w => w.Includes != null)
                .Select(s => s.Includes!)
                .SelectMany(s => s);

            List<BackupService.DirectoryWithIncludes> directoriesToScan = ranges
                .Where(w => w.Type == BackupRuleRangeType.Directory)
                .Select(s =>
                {
                    if (s.Filters is null)
                    {
                        throw new NotImplementedException("Missing filters found for directory " + s.Directory);
                    }
                    else if(s.Filters.Count != 1)
                    {
                        throw new NotImplementedException($"Multiple filters is not implemented yet. Found {s.Filters.Count} filters");
                    }

                    BackupRuleFilterDTO filter = s.Filters.Single();

                    if (filter.Type != BackupRuleFilterType.Regex)
                    {
                        throw new NotImplementedException($"Filter rule '{filter.Type}' is not implemented yet");
                    }
                    else if (filter.Conditions is null)
                    {
                        throw new NotImplementedException($"Missing filter rule condition for directory '{s.Directory}'");
                    }
                    else if (filter.Conditions.Any(w => w.Comparator != BackupRuleFilterComparator.Contains))
                    {
                        throw new NotImplementedException($"Filter rule comparator '{filter.Conditions.First(w => w.Comparator != BackupRuleFilterComparator.Contains).Comparator}' is not implemented yet");
                    }

                    // Runs on the raw policy path before any slash conversion, which is why the
                    // Windows pattern expects backslashes. On any OS other than Windows, Linux or
                    // macOS this always throws.
                    ValidatePaths(s.Directory!);

                    if (OperatingSystem.IsWindows())
                    {
                        s.Directory = s.Directory!.ToUnixPath().TrimEnd('/');
                    }

                    // ToList runs this lambda at once, so on non-Windows systems s.Directory is
                    // already trimmed when ExtractDirectoryForScan reads it below. For example,
                    // '/home/user/' becomes '/home/user'.
                    var includeRules = filter.Conditions.Select(c =>
                    {
                        if (OperatingSystem.IsWindows())
                        {
                            return new RulePair(s.Directory, c.Value);
                        }
                        else
                        {
                            s.Directory = s.Directory.TrimEnd('/');

                            if (!s.Directory.StartsWith("/"))
                            {
                                s.Directory = $"{Path.DirectorySeparatorChar}{s.Directory}";
                            }

                            return new RulePair(s.Directory, c.Value);
                        }
                    }).ToList();

                    var scanningDirectories = ExtractDirectoryForScan(s.Directory!);

                    // All scan entries built from one range share the same includeRules list
                    // instance.
                    return scanningDirectories
                        .Select(directoryName => new BackupService.DirectoryWithIncludes(directoryName, s.IncludeMountedFileSystems!.Value, includeRules))
                        .ToList();
                })
                .SelectMany(s => s)
                .ToList();

            return directoriesToScan;
        }

        /// <summary>
        /// Example on Linux: '/a/b/f.txt' looks up '/a/b'. For '/a' the parent is '/', which is
        /// trimmed to '', so items at the root need an empty-string key in the cache.
        /// </summary>
        public static string GetParentProtectedObjectGuid(string path, Dictionary<string, string> directoriesCache)
        {
            string parentDirectoryPath = (Path.GetDirectoryName(path) ?? "").TrimEnd(Path.DirectorySeparatorChar);

            if(directoriesCache.TryGetValue(parentDirectoryPath, out var parentGuid) == false)
            {
                throw new InvalidOperationException($"Can't get parent guid for path '{parentDirectoryPath}'");
            }

            return parentGuid;
        }

        private static void ValidatePaths(string directory)
        {
            if (OperatingSystem.IsWindows() && WindowsCorrectPathRegex.IsMatch(directory))
            {
                return;
            }
            else if (OperatingSystem.IsLinux() && LinuxCorrectPathRegex.IsMatch(directory))
            {
                return;
            }
            else if (OperatingSystem.IsMacOS() && MacCorrectPathRegex.IsMatch(directory))
            {
                return;
            }

            throw new InvalidOperationException($"Incorrect pattern '{directory}'");
        }

        private static List<string> ExtractDirectoryForScan(string pattern)
        {
            List<string> directoriesForScanning = [];

            var match = ExtractDirectoryForScanRegex.Match(pattern);

            if(match.Success == false)
            {
                throw new InvalidOperationException($"Incorrect pattern '{pattern}'");
            }

            // Dropping the trailing '/' turns '/home/' into '/home'. On non-Windows a bare '/'
            // trims to empty and is restored as the root just below.
            var directory = match.Value.TrimEnd('/');

            if (OperatingSystem.IsWindows() == false && string.IsNullOrEmpty(directory))
            {
                directory = $"{Path.DirectorySeparatorChar}";
            }

            if (OperatingSystem.IsWindows())
            {
                // A bare drive such as 'C:' gets a separator so that it names the drive root.
                if (directory.EndsWith(":"))
                {
                    directory = $"{directory}{Path.DirectorySeparatorChar}";
                }

                if (directory.StartsWith("*:") || directory.StartsWith("?:"))
                {
                    // Expands to every ready, non-removable drive by replacing the first character
                    // with each drive's letter. With drives C:\ and D:\, '*:/Data' yields
                    // 'C:/Data' and 'D:/Data'.
                    IEnumerable<string> drives = DriveInfo.GetDrives().Where(w => w.IsReady && w.DriveType != DriveType.Removable).Select(s => s.Name).ToList();

                    foreach (var letter in drives)
                    {
                        var chars = directory.ToCharArray();
                        chars[0] = letter.First();
                        var directoryWithFixedDriveLetter = new string(chars);

                        directoriesForScanning.Add(directoryWithFixedDriveLetter);
                    }
                }
            }

            if (directoriesForScanning.Count == 0)
            {
                return new[] { directory }.ToList();
            }

            return directoriesForScanning;
        }
    }
}
