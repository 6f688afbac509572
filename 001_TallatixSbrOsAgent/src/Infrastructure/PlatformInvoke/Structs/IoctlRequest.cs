/*
 * ioctl request codes for reading and writing a file's FilesystemFlag bits.
 */
namespace Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs;

[Flags]
public enum IoctlRequest : ulong
{
    FS_IOC_GETFLAGS = 0x80086601,
    FS_IOC_SETFLAGS = 0x40086602
}
