/*
 * Exercises DatabaseService on a fresh data folder: confirming directories and files, properties,
 * commit, clean, recursive delete, and migration of an older schema. Each test opens the catalog
 * through OpenAsync, which creates the service and initializes it before any other call. A second
 * service opened on the same folder shows what the first one left on disk.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Tallatix.Sbr.OsAgent.Database;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsAgent.Services;

namespace Tallatix.Sbr.OsAgent.Tests;

/// <summary>
/// The local catalog and properties (DatabaseService) on a data folder of its own.
/// </summary>
public class DatabaseTests
{
    /// <summary>
    /// Runs Create and then InitializeDatabaseAsync; every other call in these tests comes after
    /// this pair.
    /// </summary>
    private static async Task<IDatabaseService> OpenAsync()
    {
        var database = DatabaseService.Create(new AppLogger());
        await database.InitializeDatabaseAsync(CancellationToken.None);
        return database;
    }

    [Fact]
    public async Task CommittedWork_IsReadBackByNextService_UncommittedIsGone_AndCleanEmptiesCatalog()
    {
        TestEnvironment.NewDataPath();
        // Uses milliseconds and DateTimeKind.Utc, so the round trip checks both precision and
        // kind.
        var modified = new DateTime(2024, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc);
        var timestamp = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.Zero);
        await using (var database = await OpenAsync())
        {
            await database.ConfirmDirectoryServerBackupAsync("/data", "dir-guid", modified, "{\"Type\":\"Linux\"}", CancellationToken.None);
            await database.ConfirmFileServerBackupAsync("/data/a.txt", null, "a-guid", 6, modified, BackupAction.Add, CancellationToken.None);
            await database.ConfirmFileServerBackupAsync("/data/b.txt", null, "b-guid", 7, modified, BackupAction.Add, CancellationToken.None);
            await database.SetPropertyAsync(PropertyKey.BackupTimestamp, timestamp, CancellationToken.None);
            // Commits a.txt, b.txt, the directory and the timestamp. c.txt below is confirmed
            // after the commit and never committed.
            await database.CommitTransactionAsync(CancellationToken.None);
            await database.ConfirmFileServerBackupAsync("/data/c.txt", null, "c-guid", 8, modified, BackupAction.Add, CancellationToken.None);
        }

        // A new service on the same file sees the committed rows but not c.txt.
        await using (var database = await OpenAsync())
        {
            var directory = await database.GetDirectoryInformationAsync("/data", CancellationToken.None);
            var file = await database.GetFileInformationAsync("/data/a.txt", CancellationToken.None);
            Assert.Equal(("dir-guid", modified, DateTimeKind.Utc), (directory!.ProtectedObjectGuid, directory.LastModificationUtc, directory.LastModificationUtc.Kind));
            // The catalog splits the full path into Path "/data" and Filename "a.txt".
            Assert.Equal(("/data", "a.txt", 6L, "a-guid", DateTimeKind.Utc), (file!.Path, file.Filename, file.Size, file.ProtectedObjectGuid, file.LastModificationUtc.Kind));
            Assert.Equal(["a.txt", "b.txt"], await database.GetAllFilesAsync(CancellationToken.None).Select(f => f.Filename).Order().ToListAsync());
            Assert.Equal(timestamp, await database.GetPropertyValueAsync<DateTimeOffset>(PropertyKey.BackupTimestamp, CancellationToken.None));
            // BackupRuleModifiedAt was never set, so reading it yields null.
            Assert.Null(await database.GetPropertyValueAsync<DateTimeOffset>(PropertyKey.BackupRuleModifiedAt, CancellationToken.None));

            await database.CleanDatabaseAsync(CancellationToken.None);
            // Clean removes files and directories alike.
            Assert.Empty(await database.GetAllFilesAsync(CancellationToken.None).ToListAsync());
            Assert.Empty(await database.GetAllDirectoriesAsync(CancellationToken.None).ToListAsync());
        }
    }

    [Fact]
    public async Task DeleteDirectoryRecursive_RemovesDirectoryAndBeneath_ButNotSiblingWithSamePrefix()
    {
        TestEnvironment.NewDataPath();
        await using var database = await OpenAsync();
        // Creates four directories, each holding a file f; the path doubles as the object GUID.
        // /a/bc shares the prefix "/a/b" with the directory to be deleted.
        foreach (var path in new[] { "/a", "/a/b", "/a/b/c", "/a/bc" })
        {
            await database.ConfirmDirectoryServerBackupAsync(path, path, DateTime.UtcNow, null, CancellationToken.None);
            await database.ConfirmFileServerBackupAsync(path + "/f", null, path + "/f", 1, DateTime.UtcNow, BackupAction.Add, CancellationToken.None);
        }

        await database.DeleteDirectoryRecursiveAsync("/a/b", CancellationToken.None);

        // /a/b and /a/b/c go with their files, while /a/bc stays even though its path begins with
        // "/a/b".
        Assert.Equal(["/a", "/a/bc"], await database.GetAllDirectoriesAsync(CancellationToken.None).Select(d => d.Path).Order().ToListAsync());
        Assert.Equal(["/a", "/a/bc"], await database.GetAllFilesAsync(CancellationToken.None).Select(f => f.Path).Order().ToListAsync());
    }

    [Fact]
    public async Task DatabaseAtRemoveStaging_MigratesToCurrentModel_KeepingItsRows()
    {
        TestEnvironment.NewDataPath();
        // Pooling=False really closes the file when the connection is disposed, before
        // DatabaseService opens it.
        await using (var connection = new SqliteConnection($"Data Source={DatabaseService.GetFilename()};Pooling=False"))
        {
            await connection.OpenAsync();
            await using (var context = new DatabaseContext(new AppLogger(), connection))
                await context.GetService<IMigrator>().MigrateAsync("20240215090217_remove staging");
            // Writes a row using that older schema's columns.
            await connection.ExecuteAsync("INSERT INTO BackupDirectories (Path, LastModificationUtc, AttributesMetadata, ProtectedObjectGuid) VALUES ('/old', '2024-01-01 00:00:00', '{}', 'old-guid')");
        }

        // Initializing brings the schema up to date.
        await using var database = await OpenAsync();
        // Writes once to the directory table and once to the properties table in the current
        // model. The old row must still read back afterwards.
        await database.ConfirmDirectoryServerBackupAsync("/new", "new-guid", DateTime.UtcNow, null, CancellationToken.None);
        await database.SetPropertyAsync(PropertyKey.BackupRuleModifiedAt, DateTimeOffset.UnixEpoch, CancellationToken.None);

        Assert.Equal("old-guid", (await database.GetDirectoryInformationAsync("/old", CancellationToken.None))!.ProtectedObjectGuid);
    }
}
