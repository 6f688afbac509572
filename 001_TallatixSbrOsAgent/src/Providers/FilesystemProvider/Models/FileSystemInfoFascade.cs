/*
 * Wraps a FileInfo or DirectoryInfo so that an entry read from one location can be reported under
 * another path. FullName returns the optional local name given to the constructor, while
 * TrueFullName and the other properties read the wrapped object. The three UTC timestamps are
 * copied once at construction, but Attributes, Exists and LinkTarget are read from the wrapped
 * object on every access. The wrapped object's concrete type decides which of DirectoryInfo and
 * FileInfo is set, and IsDirectory, IsFile and Length follow from that.
 */
namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models
{
    public class FileSystemInfoFascade
    {
        private readonly FileSystemInfo _fileSystemInfo;
        private readonly string? _localFullName;

        public string FullName => _localFullName ?? _fileSystemInfo.FullName;

        public string Name => _fileSystemInfo.Name;

        public string TrueFullName => _fileSystemInfo.FullName;

        public FileAttributes Attributes => _fileSystemInfo.Attributes;

        public bool IsDirectory => DirectoryInfo is not null;

        public bool IsFile => FileInfo is not null;

        public string? LinkTarget => _fileSystemInfo.LinkTarget;

        public DateTime CreationTimeUtc { get; init; }

        public DateTime LastWriteTimeUtc { get; init; }

        public DateTime LastAccessTimeUtc { get; init; }

        public bool Exists => _fileSystemInfo.Exists;

        public FileSystemInfoFascade? ResolveLinkTarget(bool returnFinalTarget)
        {
            var target = _fileSystemInfo.ResolveLinkTarget(returnFinalTarget);
            // The resolved target gets no local name, so its FullName is its real path even when
            // this entry carries a local one.
            return target is null ? null : new FileSystemInfoFascade(target, null);
        }


        /// <summary>
        /// Directories, and anything not wrapped as a FileInfo, report a length of 0.
        /// </summary>
        public long Length => FileInfo?.Length ?? 0L;


        public DirectoryInfo? DirectoryInfo { get; init; }

        public FileInfo? FileInfo { get; init; }

        public FileSystemInfoFascade(FileSystemInfo fileSystemInfo, string? localFullName)
        {
            _fileSystemInfo = fileSystemInfo;
            CreationTimeUtc = fileSystemInfo.CreationTimeUtc;
            LastWriteTimeUtc = _fileSystemInfo.LastWriteTimeUtc;
            LastAccessTimeUtc = _fileSystemInfo.LastAccessTimeUtc;

            _localFullName = localFullName;

            if (fileSystemInfo is DirectoryInfo d)
            {
                DirectoryInfo = d;
            }

            if (fileSystemInfo is FileInfo f)
            {
                FileInfo = f;
            }
        }

        public bool IsLink()
        {
            return _fileSystemInfo.Attributes.HasFlag(FileAttributes.ReparsePoint);
        }
    }
}
