/*
 * Runs Restore tasks through the host from the shared ServiceFixture. Each test backs up a folder
 * below its own _base and looks up that folder's object GUID on the server. It then queues a
 * Restore task built as JSON and waits for its first reported state. The restored files, modes,
 * ownership, extended attributes and times are then checked on disk. Dispose deletes _base after
 * each test, since xUnit makes a new instance per test.
 */
using System.Text.Json.Nodes;
using Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke;
using Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs;
using Tallatix.Sbr.OsAgent.Providers.Configuration;

namespace Tallatix.Sbr.OsAgent.Tests;

/// <summary>
/// Restore tasks on Linux as the service runs them, after a backup of a folder of the test's own.
/// </summary>
public class RestoreTests(ServiceFixture service) : IClassFixture<ServiceFixture>, IDisposable
{
    /// <summary>
    /// Eight hex characters of a new GUID keep each test's folder apart within RunPath.
    /// </summary>
    private readonly string _base = Path.Combine(TestEnvironment.RunPath, "rs-" + Guid.NewGuid().ToString("N")[..8]);

    public void Dispose()
    {
        // The folder may not exist when a test fails before creating it.
        if (Directory.Exists(_base))
            Directory.Delete(_base, recursive: true);
    }

    private string Source => Path.Combine(_base, "data");

    /// <summary>
    /// Backs up the folder and returns the stand-in's GUID of it.
    /// </summary>
    private async Task<string> BackupAsync(string folder)
    {
        await service.WaitForStateAsync(await service.QueueAsync(BackupTests.Policy(folder)));
        // Single fails unless exactly one object recorded for this agent has the folder's path.
        return (string)(await service.Server.GetAsync($"/stub/agents/{service.AgentGuid}/objects")).AsArray()
            .Single(o => (string?)o!["path"] == folder)!["guid"]!;
    }

    private async Task<JsonNode> RestoreAsync(string rootGuid, string mode, string? restorePath = null, bool originalPath = false)
    {
        // A null restorePath is written as JSON null; the test that omits it expects objects back
        // at their original paths.
        var options = new JsonObject { ["restoreMode"] = mode, ["restorePath"] = restorePath, ["restoreWithOriginalPath"] = originalPath };
        var task = new JsonObject { ["type"] = "Restore", ["rootGuid"] = rootGuid, ["taskOptions"] = options };
        return await service.WaitForStateAsync(await service.QueueAsync(task.ToJsonString()));
    }

    /// <summary>
    /// Only the seconds of the status change time are kept, so any change must be at least a second
    /// away to be seen.
    /// </summary>
    private static DateTimeOffset ChangeTime(string path) => DateTimeOffset.FromUnixTimeSeconds(
        LinuxPlatformInvoke.Statx(0, path, StatXFlags.AT_SYMLINK_NOFOLLOW, StatXMask.STATX_CTIME).StatusChangeTime.Seconds);

    [Fact]
    public async Task RestoreToNewPath_BringsBackContentModesOwnerXattrsTimesEmptyFileAndSymlink()
    {
        BackupTests.MakeTree(Source);
        // Octal 700 leaves the folder readable, writable and searchable by its owner only; the
        // restored folder must keep exactly that mode.
        File.SetUnixFileMode(Path.Combine(Source, "sub"), (UnixFileMode)Convert.ToInt32("700", 8));
        LinuxPlatformInvoke.Chown(Path.Combine(Source, "sub", "deep", "d.txt"), 1234, 4321);
        File.SetLastWriteTimeUtc(Path.Combine(Source, "a.txt"), new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc));
        var target = Path.Combine(_base, "restore");

        var task = await RestoreAsync(await BackupAsync(Source), "Overwrite", target);

        // The first reported state must be Running, not TaskFailed.
        Assert.Equal("Running", (string?)task["states"]![0]!["type"]);
        // A non-empty transferFinished list shows that file data actually went through the
        // transfer.
        Assert.NotEmpty(task["transferFinished"]!.AsArray());
        // A restore to a new path puts the folder itself below the target, as target/data.
        var restored = Path.Combine(target, "data");
        foreach (var file in new[] { "a.txt", "big.bin", "empty.txt", "sub/deep/d.txt" })
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(Source, file)), File.ReadAllBytes(Path.Combine(restored, file)));
            Assert.Equal(File.GetUnixFileMode(Path.Combine(Source, file)), File.GetUnixFileMode(Path.Combine(restored, file)));
        }
        Assert.Equal((UnixFileMode)Convert.ToInt32("700", 8), File.GetUnixFileMode(Path.Combine(restored, "sub")));
        Assert.Equal("blue", LinuxPlatformInvoke.GetXAttr(Path.Combine(restored, "a.txt"), "user.color"));
        Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), File.GetLastWriteTimeUtc(Path.Combine(restored, "a.txt")));
        var owner = LinuxPlatformInvoke.Statx(0, Path.Combine(restored, "sub", "deep", "d.txt"), StatXFlags.AT_SYMLINK_NOFOLLOW, StatXMask.STATX_UID | StatXMask.STATX_GID);
        Assert.Equal((1234u, 4321u), (owner.Uid, owner.Gid));
        Assert.Equal("empty.txt", new FileInfo(Path.Combine(restored, "link")).LinkTarget);
        // skip.log is not expected in the restored tree.
        Assert.False(File.Exists(Path.Combine(restored, "skip.log")));
    }

    [Fact]
    public async Task RestoreWithOriginalPath_PlacesObjectsBelowRestorePathByTheirFullPath()
    {
        BackupTests.MakeTree(Source);
        var target = Path.Combine(_base, "restore");

        await RestoreAsync(await BackupAsync(Source), "Overwrite", target, originalPath: true);

        // Concatenation rather than Path.Combine is needed: Source is rooted, so Combine would
        // drop target. For example, target /r/restore with Source /r/data gives /r/restore/r/data.
        Assert.Equal("deep", File.ReadAllText(Path.Combine(target + Source, "sub", "deep", "d.txt")));
    }

    [Fact]
    public async Task OntoExistingFiles_SkipKeeps_OverwriteReplaces_MetadataRestoresOnlyChangedObjects()
    {
        BackupTests.MakeTree(Source);
        var guid = await BackupAsync(Source);
        var a = Path.Combine(Source, "a.txt");
        var d = Path.Combine(Source, "sub", "deep", "d.txt");

        // Each step below restores onto the source folder itself, after changing a.txt away from
        // its backed-up text.
        File.WriteAllText(a, "changed");
        await RestoreAsync(guid, "Skip");
        Assert.Equal("changed", File.ReadAllText(a));

        // Waiting over a second makes any change to d.txt's status time visible at second
        // resolution.
        await Task.Delay(1100);
        var untouched = ChangeTime(d);
        await RestoreAsync(guid, "Metadata");
        Assert.Equal("hello", File.ReadAllText(a));
        // d.txt was not changed since the backup, so Metadata mode must leave it untouched, down
        // to its status change time.
        Assert.Equal(untouched, ChangeTime(d));

        File.WriteAllText(a, "changed again");
        await RestoreAsync(guid, "Overwrite");
        Assert.Equal("hello", File.ReadAllText(a));
    }

    [Fact]
    public async Task AgentsOwnFilesAndFolders_AreNeverOverwritten()
    {
        // A folder with the same name as the agent's data folder, so restoring it to that folder's
        // parent would land on the agent's own files.
        var lookalike = Path.Combine(_base, Path.GetFileName(service.DataPath));
        Directory.CreateDirectory(lookalike);
        File.WriteAllText(Path.Combine(lookalike, "osagent.properties"), "osagent.logs.level=FATAL");
        File.WriteAllText(Path.Combine(lookalike, ".sbr-osagent.cfg"), "not a configuration");
        // The real configuration is kept as bytes so it can be compared unchanged after the
        // restore.
        var configuration = File.ReadAllBytes(Path.Combine(service.DataPath, ".sbr-osagent.cfg"));
        var guid = await BackupAsync(lookalike);
        var held = (await service.Server.GetAsync($"/stub/agents/{service.AgentGuid}/objects")).AsArray().Select(o => (string?)o!["path"]);
        // The backup did take the properties file, so its absence after the restore comes from the
        // restore refusing it.
        Assert.Contains(Path.Combine(lookalike, "osagent.properties"), held);

        // The restore target is the data folder's parent, so the lookalike folder maps exactly
        // onto DataPath.
        var task = await RestoreAsync(guid, "Overwrite", Path.GetDirectoryName(service.DataPath));

        Assert.Equal("Running", (string?)task["states"]![0]!["type"]);
        Assert.False(File.Exists(Path.Combine(service.DataPath, "osagent.properties")));
        Assert.Equal(configuration, File.ReadAllBytes(Path.Combine(service.DataPath, ".sbr-osagent.cfg")));
        // The agent must still load as registered after the restore.
        Assert.True(ConfigurationProvider.Load().IsRegistered);
    }
}
