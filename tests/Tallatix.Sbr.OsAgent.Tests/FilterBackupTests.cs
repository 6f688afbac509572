using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsAgent.Services;
using Tallatix.Sbr.OsAgent.Services.BackupService;

namespace Tallatix.Sbr.OsAgent.Tests;

/// <summary>
/// FilterBackup's decision for a file, as the task scope builds it, against the local catalog.
/// </summary>
public class FilterBackupTests
{
    [Fact]
    public async Task File_IsDroppedWhenExcluded_AddedWhenNew_AndUpdatedOnlyWhenTimeOrAttributesChange()
    {
        TestEnvironment.NewDataPath();
        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sbr-osagent-tests", "filter-" + Guid.NewGuid().ToString("N"))).FullName;
        var file = Path.Combine(root, "a.txt");
        File.WriteAllText(file, "a");
        File.WriteAllText(Path.Combine(root, "b.log"), "b");
        using var host = Program.CreateHost([]);
        await using var scope = host.Services.CreateAsyncScope();
        await using var database = DatabaseService.Create(new AppLogger());
        await database.InitializeDatabaseAsync(CancellationToken.None);
        scope.ServiceProvider.GetRequiredService<TaskProcessingContext>().Initialize("filter", new AppLogger(), database, new CancellationTokenSource());
        var filter = scope.ServiceProvider.GetRequiredService<IFilterBackup>();
        var provider = scope.ServiceProvider.GetRequiredService<IFilesystemProvider>();
        List<RulePair> includes = [new(root, "**/*")], excludes = [new(root, "**/*.log")];
        var info = new FileSystemInfoFascade(new FileInfo(file), null);
        async Task<BackupAction> ActionAsync(string path) =>
            (await filter.FilterAsync(includes, excludes, new FileSystemInfoFascade(new FileInfo(path), null), CancellationToken.None)).BackupAction;
        Task ConfirmAsync(DateTime modified) => database.ConfirmFileServerBackupAsync(file,
            provider.GetFilesystemAttributes(info)!.GetMetadata(), "guid", 1, modified, BackupAction.Add, CancellationToken.None);

        Assert.Equal(BackupAction.None, await ActionAsync(Path.Combine(root, "b.log")));
        Assert.Equal(BackupAction.Add, await ActionAsync(file));
        await ConfirmAsync(info.LastWriteTimeUtc);
        Assert.Equal(BackupAction.None, await ActionAsync(file));
        await ConfirmAsync(info.LastWriteTimeUtc.AddMinutes(-1));
        Assert.Equal(BackupAction.Update, await ActionAsync(file));
        await ConfirmAsync(info.LastWriteTimeUtc);
        File.SetUnixFileMode(file, UnixFileMode.UserRead);
        Assert.Equal(BackupAction.Update, await ActionAsync(file));
    }
}
