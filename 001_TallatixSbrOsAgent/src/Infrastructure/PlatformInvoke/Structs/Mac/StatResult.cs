using System.Runtime.InteropServices;

namespace Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs.Mac;

/// <summary>
/// macOS struct stat with 64-bit inodes (144 bytes), as both stat entry points fill it.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct StatResult
{
    public int st_dev;
    public ushort st_mode;
    public ushort st_nlink;
    public ulong st_ino;
    public uint st_uid;
    public uint st_gid;
    public int st_rdev;
    public StatTimeStamp st_atimespec;
    public StatTimeStamp st_mtimespec;
    public StatTimeStamp st_ctimespec;
    public StatTimeStamp st_birthtimespec;
    public long st_size;
    public long st_blocks;
    public int st_blksize;
    public uint st_flags;
    public uint st_gen;
    public int st_lspare;
    public long st_qspare0;
    public long st_qspare1;
}
