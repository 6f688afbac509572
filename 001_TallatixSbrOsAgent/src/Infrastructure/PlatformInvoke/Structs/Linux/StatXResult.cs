using System.Runtime.InteropServices;

namespace Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs.Linux;

/// <summary>
/// The kernel's struct statx (256 bytes); only the fields the agent reads are named.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 256)]
internal struct StatXResult
{
    [FieldOffset(0)] public StatXMask Mask;
    [FieldOffset(4)] public uint BlockSize;
    [FieldOffset(8)] public ulong Attributes;
    [FieldOffset(16)] public uint HardLinks;
    [FieldOffset(20)] public uint Uid;
    [FieldOffset(24)] public uint Gid;
    [FieldOffset(28)] public ushort Mode;
    [FieldOffset(32)] public ulong Inode;
    [FieldOffset(40)] public ulong Size;
    [FieldOffset(48)] public ulong Blocks;
    [FieldOffset(56)] public ulong AttributesMask;
    [FieldOffset(64)] public StatxTimeStamp AccessTime;
    [FieldOffset(80)] public StatxTimeStamp CreationTime;
    [FieldOffset(96)] public StatxTimeStamp StatusChangeTime;
    [FieldOffset(112)] public StatxTimeStamp LastModificationTime;
}
