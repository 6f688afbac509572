/*
 * Resolves the Linux filesystem provider from a scope of Program's host and checks two edge cases.
 * One is the timestamps of a file removed after its info was read; the other is the mode a restore
 * leaves when the metadata comes from another platform. Provider initializes the scope's
 * TaskProcessingContext before resolving the provider, and the umask is set through libc around
 * the restore.
 */
using System.Runtime.InteropServices;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Tests;

/// <summary>
/// The Linux filesystem provider as the task scope builds it.
/// </summary>
public class FilesystemProviderTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly string _root = Directory.CreateDirectory(Path.Combine(TestEnvironment.RunPath, "fs-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [DllImport("libc")]
    private static extern uint umask(uint mask);

    /// <summary>
    /// Initializes the context with a null database, then resolves the provider from the same
    /// scope. A test that calls this twice initializes that scope's context twice.
    /// </summary>
    private static IFilesystemProvider Provider(IServiceScope scope)
    {
        scope.ServiceProvider.GetRequiredService<TaskProcessingContext>().Initialize("fs", new AppLogger(), null!, new CancellationTokenSource());
        return scope.ServiceProvider.GetRequiredService<IFilesystemProvider>();
    }

    [Fact]
    public void LastWriteTime_OfFileRemovedSinceTheScan_ThrowsFileNotFound()
    {
        using var host = Program.CreateHost([]);
        using var scope = host.Services.CreateScope();
        var file = Path.Combine(_root, "a.txt");
        File.WriteAllText(file, "a");
        // Reads info while the file still exists.
        var info = Provider(scope).GetFileInfo(file);
        File.Delete(file);

        Assert.Throws<FileNotFoundException>(() => Provider(scope).GetLastWriteTimeUtc(info));
    }

    /// <summary>
    /// Attributes of another platform leave the mode that the umask gives a new object.
    /// </summary>
    [Fact]
    public void RestoreOfAnotherPlatformsAttributes_ClearsTheUmaskBits()
    {
        using var host = Program.CreateHost([]);
        using var scope = host.Services.CreateScope();
        File.WriteAllText(Path.Combine(_root, "a.txt"), "a");
        Directory.CreateDirectory(Path.Combine(_root, "d"));
        var now = DateTimeOffset.UtcNow;
        // Builds Mac metadata carrying permission 600, which the asserts below show is not
        // applied.
        var metadata = new MacFilesystemAttributes(now, now, now, null, 600, 0, 0, false, null, true, []).GetMetadata();

        // umask is process-wide, so the old mask is restored in finally. With mask 027 a new file
        // gets 666 & ~027 = 640 and a new directory 777 & ~027 = 750, the modes asserted below.
        var old = umask(Convert.ToUInt32("027", 8));
        try
        {
            Provider(scope).SetFilesystemAttributes(new MetadataDTO { Path = _root, Name = "a.txt", Type = ObjectType.FILE, Metadata = metadata });
            Provider(scope).SetFilesystemAttributes(new MetadataDTO { Path = _root, Name = "d", Type = ObjectType.DIRECTORY, Metadata = metadata });
        }
        finally
        {
            umask(old);
        }

        Assert.Equal(Convert.ToInt32("640", 8), (int)File.GetUnixFileMode(Path.Combine(_root, "a.txt")));
        Assert.Equal(Convert.ToInt32("750", 8), (int)File.GetUnixFileMode(Path.Combine(_root, "d")));
    }
}
