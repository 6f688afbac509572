/*
 * Holds the settings for a filesystem walk: a flag for including mounted filesystems, plus two
 * caller-supplied predicates over a path string. One predicate judges whether the path is on a
 * local filesystem, the other whether it should be scanned. Init setters can replace the
 * constructor's values.
 */
using System.IO.Enumeration;

namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models
{
    internal class CustomEnumerationOptions
    {
        public CustomEnumerationOptions(Func<string, bool> isLocalFilesystemFunc, bool includeMountedFilesystem,
            Func<string, bool> isPathShouldBeScanned)
        {
            IsLocalFilesystemFunc = isLocalFilesystemFunc;
            IncludeMountedFilesystem = includeMountedFilesystem;
            IsPathShouldBeScanned = isPathShouldBeScanned;
        }

        public bool IncludeMountedFilesystem { get; init; }

        public Func<string, bool> IsLocalFilesystemFunc { get; init; }

        public Func<string, bool> IsPathShouldBeScanned { get; init; }
    }
}
