/*
 * Open access modes; O_RDONLY is zero, so HasFlag cannot detect it.
 */
namespace Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs;

[Flags]
public enum OpenFlags : uint
{
    O_RDONLY = 0x00000000,
    O_WRONLY = 0x00000001,
    O_RDWR = 0x00000002
}
