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
        var info = new FileSystemInfoFascade(new FileInfo(file), null);
        await database.ConfirmFileServerBackupAsync(file, provider.GetFilesystemAttributes(info)!.GetMetadata(), "guid", 1,
            info.LastWriteTimeUtc, BackupAction.Add, CancellationToken.None);

        File.SetUnixFileMode(file, UnixFileMode.UserRead);
        var filtered = await filter.FilterAsync([new(root, "**/*")], [], new FileSystemInfoFascade(new FileInfo(file), null), CancellationToken.None);

        Assert.Equal(BackupAction.Update, filtered.BackupAction);
    }
}
