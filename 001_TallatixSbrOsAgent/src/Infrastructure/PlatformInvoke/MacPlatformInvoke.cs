/*
 * Wraps macOS libSystem calls for stat, umask, chmod, chown, symlink and extended attributes
 * behind static methods that turn failure codes into InvalidOperationException. The list and get
 * attribute calls use two steps: a first call with no buffer returns the needed size, then a
 * second call fills a buffer of that size. All attribute calls pass XATTR_NOFOLLOW, so a symbolic
 * link's own attributes are read or written, not its target's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs.Mac;

namespace Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke;

internal class MacPlatformInvoke
{
    private const string LibSystem = "libSystem";

    /// <summary>
    /// The x64 macOS symbol for stat with 64-bit inode numbers. StatResult must match that layout,
    /// which plain stat on Arm64 also uses.
    /// </summary>
    [DllImport(LibSystem, SetLastError = true, EntryPoint = "stat$INODE64")]
    private static extern int StatInode64Local(string path, out StatResult result);
    
    [DllImport(LibSystem, SetLastError = true, EntryPoint = "stat")]
    private static extern int StatLocal(string path, out StatResult result);
    
    [DllImport(LibSystem, SetLastError = true, EntryPoint = "umask")]
    private static extern ushort UmaskLocal(ushort mode);
    
    [DllImport(LibSystem, SetLastError = true, EntryPoint = "chmod")]
    private static extern int ChmodLocal(string path, ushort mode);
    
    
    [DllImport(LibSystem, SetLastError = true, EntryPoint = "chown")]
    private static extern int ChownLocal(string path, uint owner, uint group);
    
    
    [DllImport(LibSystem, SetLastError = true, EntryPoint = "symlink")]
    private static extern int SymlinkLocal(string path, string link);
    
    [DllImport(LibSystem, SetLastError = true, EntryPoint = "listxattr")]
    private static extern int ListxattrLocal(string path, [Out] char[] names, int size, int options);
    
    [DllImport(LibSystem, SetLastError = true, EntryPoint = "getxattr")]
    private static extern int GetxattrLocal(string path, string name, [Out] byte[]? value, int size, uint position,
        int options);
    
    [DllImport(LibSystem, SetLastError = true, EntryPoint = "setxattr")]
    private static extern int SetxattrLocal(string path, string name, byte[] value, int size, uint position,
        int options);

    /// <summary>
    /// Returns the filled StatResult. Any nonzero return throws, and the message reports the return
    /// code rather than errno.
    /// </summary>
    internal static StatResult Stat(string path)
    {
        // The process's architecture picks the entry point: an x64 build translated on an Arm64
        // Mac still needs the x64 stat$INODE64.
        var architecture = RuntimeInformation.ProcessArchitecture;
        if (architecture == Architecture.X64)
        {
            var returnCode = StatInode64Local(path, out var result);
            if (returnCode != 0)
            {
                throw new InvalidOperationException(
                    $"Platform invoke '{nameof(StatInode64Local)}' return exit code '{returnCode}' for object '{path}'");
            }

            return result;
        }

        if (architecture == Architecture.Arm64)
        {
            var returnCode = StatLocal(path, out var result);
            if (returnCode != 0)
            {
                throw new InvalidOperationException(
                    $"Platform invoke '{nameof(StatLocal)}' return exit code '{returnCode}' for object '{path}'");
            }

            return result;
        }

        throw new NotSupportedException($"Architecture {architecture} is not supported");
    }

    /// <summary>
    /// umask can only be read by setting it. The first call installs 0 and returns the old mask,
    /// and the second call restores it. Between the two calls the process mask is briefly 0.
    /// </summary>
    internal static ushort GetUmask()
    {
        var mask = UmaskLocal(0);
        UmaskLocal(mask);
        return mask;
    }

    /// <summary>
    /// mode is passed straight through as permission bits, so 0755 is 0x1ED. The message reports
    /// the return code, not errno.
    /// </summary>
    internal static void Chmod(string path, ushort mode)
    {
        var returnCode = ChmodLocal(path, mode);
        if (returnCode != 0)
        {
            throw new InvalidOperationException(
                $"Platform invoke '{nameof(Chmod)}' return exit code '{returnCode}' for object '{path}'");
        }
    }

    internal static void Chown(string path, int owner, int group)
    {
        // Casting -1 to uint gives 0xFFFFFFFF, which chown treats as leaving that id unchanged.
        var returnCode = ChownLocal(path, (uint) owner, (uint) group);
        if (returnCode != 0)
        {
            throw new InvalidOperationException(
                $"Platform invoke '{nameof(Chown)}' return exit code '{returnCode}' for object '{path}'");
        }
    }

    /// <summary>
    /// Creates a link at link whose target is path, as symlink's argument order requires.
    /// </summary>
    internal static void Symlink(string path, string link)
    {
        var returnCode = SymlinkLocal(path, link);
        if (returnCode != 0)
        {
            throw new InvalidOperationException(
                $"Platform invoke '{nameof(Symlink)}' return exit code '{returnCode}' for object '{path}'");
        }
    }

    internal static List<string> Listxattr(string path)
    {
        var names = Array.Empty<char>();
        var options = XattrOptions.XATTR_NOFOLLOW | XattrOptions.XATTR_SHOWCOMPRESSION;
        // With a zero size this is a size query. A positive return is the total length of the
        // NUL-separated name list, and 0 means there are no attributes.
        var returnCode = ListxattrLocal(path, names, 0, (int) options);
        if (returnCode == 0)
        {
            return Array.Empty<string>().ToList();
        }
      
        if (returnCode <= 0) //Some error occurred
        {
            // GetLastPInvokeError holds errno here because SetLastError = true saves it right
            // after the native call.
            var errorNumber = Marshal.GetLastPInvokeError();
            var errorMessage = Marshal.GetLastPInvokeErrorMessage();
            throw new InvalidOperationException(
                $"Platform invoke '{nameof(Listxattr)}' return error no '{errorNumber}', with message '{errorMessage}'");
        }

        // One slot beyond the reported length; the Split below drops the empty entries left by
        // trailing NULs.
        names = new char[returnCode + 1];
        returnCode = ListxattrLocal(path, names, names.Length, (int) options);
        if (returnCode <= 0)  //Some error occurred
        {
            var errorNumber = Marshal.GetLastPInvokeError();
            var errorMessage = Marshal.GetLastPInvokeErrorMessage();
            throw new InvalidOperationException(
                $"Platform invoke '{nameof(Listxattr)}' return error no '{errorNumber}', with message '{errorMessage}'");

        }
            

        var namesString = new string(names);
        // Names come back as name1\0name2\0, so two names give two entries once the empty ones are
        // removed.
        var namesArrays = namesString.Split('\0', StringSplitOptions.RemoveEmptyEntries);
        return namesArrays.ToList();
    }
    
    
    
    internal static byte[] Getxattr(string filename, string name)
    {      
        var value = Array.Empty<byte>();
        var options = XattrOptions.XATTR_NOFOLLOW | XattrOptions.XATTR_SHOWCOMPRESSION;
        // Size query with a null buffer; the return is the value's length in bytes.
        var returnCode = GetxattrLocal(filename, name, null, 0, 0, (int) options);
        // 0 is the length of an empty value, which the second call could not fill.
        if (returnCode == 0)
        {
            return value;
        }

        if (returnCode < 0) //Some error occurred
        {
            
            var errorNumber = Marshal.GetLastPInvokeError();
            var errorMessage = Marshal.GetLastPInvokeErrorMessage();
            throw new InvalidOperationException(
                $"Platform invoke '{nameof(GetxattrLocal)}' return error no '{errorNumber}', with message '{errorMessage}'");
        }

        // Sized exactly to the reported length. A value that grew between the two calls makes the
        // second call fail and throw.
        value = new byte[returnCode];
        returnCode = GetxattrLocal(filename, name, value, value.Length, 0, (int) options);
        if (returnCode <= 0)  //Some error occurred
        {
            var errorNumber = Marshal.GetLastPInvokeError();
            var errorMessage = Marshal.GetLastPInvokeErrorMessage();
            throw new InvalidOperationException(
                $"Platform invoke '{nameof(GetxattrLocal)}' return error no '{errorNumber}', with message '{errorMessage}'");

        }

        return value;
    }


    internal static void Setxattr(string filename, string key, byte[] valueBytes)
    {
        XattrOptions options = XattrOptions.XATTR_NOFOLLOW | XattrOptions.XATTR_SHOWCOMPRESSION;
        // Position 0 and no create or replace flag, so the attribute is created or overwritten.
        // Only a negative return counts as failure.
        var returnCode = SetxattrLocal(filename, key, valueBytes, valueBytes.Length,  0, (int) options);
        if (returnCode < 0)
        {
            var errorNumber = Marshal.GetLastPInvokeError();
            var errorMessage = Marshal.GetLastPInvokeErrorMessage();
            throw new InvalidOperationException($"Platform invoke '{nameof(Setxattr)}' return error no '{errorNumber}', with message '{errorMessage}'");
        }

    }
}
