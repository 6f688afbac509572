using System;
using System.Runtime.InteropServices;
using System.Text;
using Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Exceptions;
using Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs;
using Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs.Linux;

namespace Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke;

/// <summary>
/// Thin wrappers over libc calls used on Linux. Each wrapper throws InvalidOperationException (an
/// ioctl IoctlException) with the errno when the call reports failure, so callers never see a raw
/// return code. Extended attributes are read and written as UTF-8 strings and never follow a
/// symlink.
/// </summary>
internal static class LinuxPlatformInvoke
{
    private const string LibC = "libc";

    [DllImport(LibC, SetLastError = true, EntryPoint = "statx")]
    private static extern int StatxLocal(int dirFd, string path, StatXFlags flags, StatXMask mask, out StatXResult result);

    [DllImport(LibC, SetLastError = true, EntryPoint = "chown")]
    private static extern int ChownLocal(string path, uint owner, uint group);

    [DllImport(LibC, SetLastError = true, EntryPoint = "chmod")]
    private static extern int ChmodLocal(string path, uint mode);

    [DllImport(LibC, SetLastError = true, EntryPoint = "umask")]
    private static extern uint UmaskLocal(uint mask);

    [DllImport(LibC, SetLastError = true, EntryPoint = "symlink")]
    private static extern int SymlinkLocal(string target, string linkPath);

    [DllImport(LibC, SetLastError = true, EntryPoint = "open")]
    private static extern int OpenLocal(string path, OpenFlags flags);

    [DllImport(LibC, SetLastError = true, EntryPoint = "close")]
    private static extern int CloseLocal(int fd);

    [DllImport(LibC, SetLastError = true, EntryPoint = "ioctl")]
    private static extern int IoctlLocal(int fd, ulong request, ref int flags);

    [DllImport(LibC, SetLastError = true, EntryPoint = "llistxattr")]
    private static extern long ListXAttrLocal(string path, [Out] byte[]? list, ulong size);

    [DllImport(LibC, SetLastError = true, EntryPoint = "lgetxattr")]
    private static extern long GetXAttrLocal(string path, string name, [Out] byte[]? value, ulong size);

    [DllImport(LibC, SetLastError = true, EntryPoint = "lsetxattr")]
    private static extern int SetXAttrLocal(string path, string name, byte[] value, ulong size, int flags);

    /// <summary>
    /// dirFd is ignored for an absolute path.
    /// </summary>
    internal static StatXResult Statx(int dirFd, string path, StatXFlags flags, StatXMask mask)
    {
        ThrowOnError(StatxLocal(dirFd, path, flags, mask, out var result), nameof(Statx), path);
        return result;
    }

    /// <summary>
    /// The ids are cast to uint, so -1 leaves that id unchanged.
    /// </summary>
    internal static void Chown(string path, int uid, int gid)
    {
        ThrowOnError(ChownLocal(path, (uint)uid, (uint)gid), nameof(Chown), path);
    }

    internal static void Chmod(string path, ushort mode)
    {
        ThrowOnError(ChmodLocal(path, mode), nameof(Chmod), path);
    }

    /// <summary>
    /// umask can only be read by setting it, so the old mask is written straight back.
    /// </summary>
    internal static ushort GetUmask()
    {
        var mask = UmaskLocal(0);
        UmaskLocal(mask);
        return (ushort)mask;
    }

    internal static void Symlink(string target, string linkPath)
    {
        ThrowOnError(SymlinkLocal(target, linkPath), nameof(Symlink), linkPath);
    }

    internal static int Open(string path, OpenFlags flags)
    {
        var fd = OpenLocal(path, flags);
        ThrowOnError(fd < 0 ? -1 : 0, nameof(Open), path);
        return fd;
    }

    internal static void Close(int fd)
    {
        ThrowOnError(CloseLocal(fd), nameof(Close), fd.ToString());
    }

    internal static FilesystemFlag Ioctl_iflags(int fd, IoctlRequest request)
    {
        var flags = 0;
        if (IoctlLocal(fd, (ulong)request, ref flags) != 0)
            throw new IoctlException($"Platform invoke 'ioctl' {request} failed with errno '{Marshal.GetLastPInvokeError()}'");
        return (FilesystemFlag)(uint)flags;
    }

    internal static void Ioctl_iflags(int fd, IoctlRequest request, FilesystemFlag flags)
    {
        var value = (int)(uint)flags;
        if (IoctlLocal(fd, (ulong)request, ref value) != 0)
            throw new IoctlException($"Platform invoke 'ioctl' {request} {flags} failed with errno '{Marshal.GetLastPInvokeError()}'");
    }

    internal static string[] ListXAttr(string path)
    {
        var list = ReadWithRetry(buffer => ListXAttrLocal(path, buffer, (ulong)(buffer?.Length ?? 0)), nameof(ListXAttr), path);
        // The names come as one buffer of NUL-terminated strings.
        return Encoding.UTF8.GetString(list).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    internal static string GetXAttr(string path, string name)
    {
        var value = ReadWithRetry(buffer => GetXAttrLocal(path, name, buffer, (ulong)(buffer?.Length ?? 0)), nameof(GetXAttr), path);
        return Encoding.UTF8.GetString(value);
    }

    internal static void SetXAttr(string path, string name, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        ThrowOnError(SetXAttrLocal(path, name, bytes, (ulong)bytes.Length, 0), nameof(SetXAttr), path);
    }

    /// <summary>
    /// Asks for the size with an empty buffer, then reads; when the value grew in between the read
    /// fails with ERANGE and starts over.
    /// </summary>
    private static byte[] ReadWithRetry(Func<byte[]?, long> read, string name, string path)
    {
        while (true)
        {
            var size = read(null);
            ThrowOnError(size < 0 ? -1 : 0, name, path);
            if (size == 0)
                return [];

            var buffer = new byte[size];
            var length = read(buffer);
            if (length >= 0)
                return buffer[..(int)length];

            if (Marshal.GetLastPInvokeError() != (int)Errno.ERANGE)
                ThrowOnError(-1, name, path);
        }
    }

    private static void ThrowOnError(int returnCode, string name, string path)
    {
        if (returnCode != 0)
        {
            throw new InvalidOperationException(
                $"Platform invoke '{name}' return exit code '{returnCode}' (errno '{Marshal.GetLastPInvokeError()}') for object '{path}'");
        }
    }
}
