namespace Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;

/// <summary>
/// Types of objects handled by the filesystem.
/// </summary>
[Flags]
public enum UnixFileType
{
    /// <summary>
    /// S_IFSOCK.
    /// </summary>
    S_IFSOCK = 0xE,

    /// <summary>
    /// S_IFLNK.
    /// </summary>
    S_IFLNK = 0xC,

    /// <summary>
    /// S_IFREG.
    /// </summary>
    S_IFREG = 0xA,

    /// <summary>
    /// S_IFBLK.
    /// </summary>
    S_IFBLK = 0x6,

    /// <summary>
    /// S_IFDIR.
    /// </summary>
    S_IFDIR = 0x4,

    /// <summary>
    /// S_IFCHR.
    /// </summary>
    S_IFCHR = 0x2,

    /// <summary>
    /// S_IFIFO.
    /// </summary>
    S_IFIFO = 0x1
}
