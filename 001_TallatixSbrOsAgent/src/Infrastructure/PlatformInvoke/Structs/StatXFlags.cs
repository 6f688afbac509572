/*
 * Bits for the flags argument of statx.
 */
namespace Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs;

[Flags]
public enum StatXFlags : uint
{
    AT_SYMLINK_NOFOLLOW = 0x100,
    AT_EACCESS = 0x200,
    AT_REMOVEDIR = 0x200,
    AT_SYMLINK_FOLLOW = 0x400,
    AT_NO_AUTOMOUNT = 0x800,
    AT_EMPTY_PATH = 0x1000,
    /// <summary>
    /// Mask covering both sync bits, 0x2000 | 0x4000 = 0x6000; AT_STATX_SYNC_AS_STAT is the zero
    /// case within it.
    /// </summary>
    AT_STATX_SYNC_TYPE = 0x6000,
    AT_STATX_SYNC_AS_STAT = 0x0000,
    AT_STATX_FORCE_SYNC = 0x2000,
    AT_STATX_DONT_SYNC = 0x4000,
    AT_RECURSIVE = 0x8000,
}
