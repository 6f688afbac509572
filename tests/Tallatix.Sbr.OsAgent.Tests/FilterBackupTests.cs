/*
 * Checks FilterBackup's decision for one file against a catalog entry, and the pieces behind it.
 * These are comparing attribute sets (including against null), matching a pattern with and without
 * subfolders, and finding the folder a scan starts from. The first test builds the scope as a task
 * does: it initializes TaskProcessingContext with an open catalog and resolves IFilterBackup and
 * IFilesystemProvider from that scope. It then records the file's current attributes with
 * ConfirmFileServerBackupAsync before changing the file.
 */
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;
using Tallatix.Sbr.OsAgent.Infrastructure.Utils.FilesystemPatternMatcher;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsAgent.Services;
using Tallatix.Sbr.OsAgent.Services.BackupService;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Tests;

/// <summary>
/// FilterBackup's decision for a file, as the task scope builds it, against the local catalog, and
/// the rules it rests on: attribute comparison, pattern matching and the scan roots of a policy.
/// </summary>
public class FilterBackupTests
{
    [Fact]
    public async Task File_WithUnchangedTimeButChangedMode_IsUpdated()
    {
        TestEnvironment.NewDataPath();
        var root = Directory.CreateDirectory(Path.Combine(TestEnvironment.RunPath, "filter-" + Guid.NewGuid().ToString("N"))).FullName;
        var file = Path.Combine(root, "a.txt");
        File.WriteAllText(file, "a");
        using var host = Program.CreateHost([]);
        await using var scope = host.Services.CreateAsyncScope();
        await using var database = DatabaseService.Create(new AppLogger());
        await database.InitializeDatabaseAsync(CancellationToken.None);
        scope.ServiceProvider.GetRequiredService<TaskProcessingContext>().Initialize("filter", new AppLogger(), database, new CancellationTokenSource());
        var filter = scope.ServiceProvider.GetRequiredService<IFilterBackup>();
        var provider = scope.ServiceProvider.GetRequiredService<IFilesystemProvider>();
        // info supplies the attributes and write time that go into the catalog entry.
        var info = new FileSystemInfoFascade(new FileInfo(file), null);
        await database.ConfirmFileServerBackupAsync(file, provider.GetFilesystemAttributes(info)!.GetMetadata(), "guid", 1,
            info.LastWriteTimeUtc, BackupAction.Add, CancellationToken.None);

        // Only the mode changes, to owner read; the write time stays as recorded.
        File.SetUnixFileMode(file, UnixFileMode.UserRead);
        // Uses a fresh FileInfo because a FileInfo keeps the attributes it has already read. The
        // include takes every file under root, and there are no excludes.
        var filtered = await filter.FilterAsync([new(root, "**/*")], [], new FileSystemInfoFascade(new FileInfo(file), null), CancellationToken.None);
        // A catalog entry holding another platform's attributes is a change too, not an error.
        var now = DateTimeOffset.UtcNow;
        // Keeps the same write time and size, but the catalog now holds Mac attributes with
        // permission 644.
        await database.ConfirmFileServerBackupAsync(file, new MacFilesystemAttributes(now, now, now, null, 644, 0, 0, false, null, true, []).GetMetadata(),
            "guid", 1, info.LastWriteTimeUtc, BackupAction.Update, CancellationToken.None);
        var fromMac = await filter.FilterAsync([new(root, "**/*")], [], new FileSystemInfoFascade(new FileInfo(file), null), CancellationToken.None);

        Assert.Equal((BackupAction.Update, BackupAction.Update), (filtered.BackupAction, fromMac.BackupAction));
    }

    [Fact]
    public void AttributeSets_ComparedWithNone_AreUnequal()
    {
        var now = DateTimeOffset.UtcNow;
        var mac = new MacFilesystemAttributes(now, now, now, null, 644, 0, 0, false, null, true, []);
        var accessControl = new WindowsFilesystemAttributes.AccessControlObject("owner", "group", [], []);

        // Comparing with null yields false for == and true for !=, on both types.
        Assert.True(mac != null);
        Assert.False(accessControl == null);
    }

    /// <summary>
    /// The same pattern for a directory (subfolders allowed) and then for a file.
    /// </summary>
    [Fact]
    public void PatternMatcher_KeepsTheSubdirectorySwitchApart()
    {
        var matcher = new FilesystemPatternMatcher();

        Assert.True(matcher.Match("/data/*", "/data/x/", true));
        Assert.False(matcher.Match("/data/*", "/data/x/", false));
    }

    /// <summary>
    /// The scan root of an include whose pattern has a long folder name before a wildcard.
    /// </summary>
    [Fact]
    public async Task ScanRoot_OfLongNameBeforeWildcard_IsFoundAtOnce()
    {
        var condition = new BackupRuleFilterConditionDTO { Comparator = BackupRuleFilterComparator.Contains, Value = "**/*" };
        var include = new BackupRuleRangeDTO
        {
            Type = BackupRuleRangeType.Directory, Directory = "/tmp/" + new string('a', 40) + "*", IncludeMountedFileSystems = true,
            Filters = [new BackupRuleFilterDTO { Type = BackupRuleFilterType.Regex, Conditions = [condition] }]
        };
        // Runs the search on the thread pool so the test can stop waiting after ten seconds.
        var scan = Task.Run(() => Helpers.GetDirectoriesToScan(new NextTaskResponseBackupPolicyDTO { Rules = [new BackupRuleDTO { Includes = [include] }] }));

        // WhenAny returns whichever task ends first, so getting scan back means the search
        // finished within ten seconds.
        Assert.Same(scan, await Task.WhenAny(scan, Task.Delay(TimeSpan.FromSeconds(10))));
        // The wildcard sits in the last segment, so the scan starts at its parent folder, /tmp.
        Assert.Equal("/tmp", (await scan).Single().Directory);
    }
}
