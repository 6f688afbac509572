using System.Runtime.CompilerServices;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Tallatix.Sbr.OsAgent.Database;
using Tallatix.Sbr.OsAgent.Database.Models;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.Logger;

namespace Tallatix.Sbr.OsAgent.Services;

/// <summary>
/// SQLite catalog in the data folder (WAL journal), migrated by EF Core and queried with Dapper.
/// Flows call it from several threads, so every command runs under one lock.
/// </summary>
internal class DatabaseService : IDatabaseService
{
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private SqliteConnection? _connection;
    private SqliteTransaction? _transaction;

    public static IDatabaseService Create(ILogger logger) => new DatabaseService(logger);

    private DatabaseService(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Hidden by a leading dot outside Windows (see ApplicationMigration.HideFiles).
    /// </summary>
    internal static string GetFilename()
    {
        return Path.Combine(PathHelper.AppDataPath, OperatingSystem.IsWindows() ? "sbr-osagent.db" : ".sbr-osagent.db");
    }

    public async Task InitializeDatabaseAsync(CancellationToken cancellationToken)
    {
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = GetFilename(), Pooling = false }.ToString());
        await _connection.OpenAsync(cancellationToken);
        await _connection.ExecuteAsync("PRAGMA journal_mode=WAL;");

        await using (var context = new DatabaseContext(_logger, _connection))
        {
            await context.Database.MigrateAsync(cancellationToken);
        }

        _transaction = (SqliteTransaction)await _connection.BeginTransactionAsync(cancellationToken);
    }

    public async Task CommitTransactionAsync(CancellationToken cancellationToken)
    {
        await LockedAsync(async () =>
        {
            await _transaction!.CommitAsync(cancellationToken);
            await _transaction.DisposeAsync();
            _transaction = (SqliteTransaction)await _connection!.BeginTransactionAsync(cancellationToken);
            return 0;
        }, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // A transaction disposed without commit rolls back.
        if (_transaction is not null)
            await _transaction.DisposeAsync();
        if (_connection is not null)
            await _connection.DisposeAsync();
        _lock.Dispose();
    }

    public async Task<T?> GetPropertyValueAsync<T>(PropertyKey key, CancellationToken cancellationToken) where T : struct
    {
        var value = await QueryFirstAsync<string>("SELECT Value FROM Properties WHERE Key = @key", new { key = (int)key }, cancellationToken);
        return value is null ? null : JsonHelper.FromJson<T>(value);
    }

    public Task SetPropertyAsync<T>(PropertyKey key, T value, CancellationToken cancellationToken)
    {
        return ExecuteAsync("INSERT INTO Properties (Key, Value) VALUES (@key, @value) ON CONFLICT(Key) DO UPDATE SET Value = excluded.Value",
            new { key = (int)key, value = JsonHelper.ToJson(value) }, cancellationToken);
    }

    public Task CleanDatabaseAsync(CancellationToken cancellationToken)
    {
        return ExecuteAsync("DELETE FROM BackupFiles; DELETE FROM BackupDirectories;", null, cancellationToken);
    }

    public Task ConfirmDirectoryServerBackupAsync(string path, string protectedObjectGuid, DateTime lastModificationUtc,
        string? attributesMetadata, CancellationToken cancellationToken)
    {
        return ExecuteAsync(
            "INSERT INTO BackupDirectories (Path, LastModificationUtc, AttributesMetadata, ProtectedObjectGuid) VALUES (@path, @lastModificationUtc, @attributesMetadata, @protectedObjectGuid) " +
            "ON CONFLICT(Path) DO UPDATE SET LastModificationUtc = excluded.LastModificationUtc, AttributesMetadata = excluded.AttributesMetadata, ProtectedObjectGuid = excluded.ProtectedObjectGuid",
            new { path, lastModificationUtc = lastModificationUtc.ToUniversalTime(), attributesMetadata, protectedObjectGuid }, cancellationToken);
    }

    public Task ConfirmFileServerBackupAsync(TransferObject transferObject, CancellationToken cancellationToken)
    {
        return ConfirmFileServerBackupAsync(transferObject.FileInfo.FullName, JsonHelper.FromFilesystemAttributes(transferObject.Attributes),
            transferObject.ProtectedObjectGuid!, transferObject.FileInfo.Length, transferObject.FileInfo.LastWriteTimeUtc,
            transferObject.BackupAction, cancellationToken);
    }

    public Task ConfirmFileServerBackupAsync(string fullName, string? attributesMetadata, string protectedObjectGuid, long size,
        DateTime lastModificationUtc, BackupAction action, CancellationToken cancellationToken)
    {
        return ExecuteAsync(
            "INSERT INTO BackupFiles (Path, Filename, Size, LastModificationUtc, AttributesMetadata, ProtectedObjectGuid) VALUES (@path, @filename, @size, @lastModificationUtc, @attributesMetadata, @protectedObjectGuid) " +
            "ON CONFLICT(Path, Filename) DO UPDATE SET Size = excluded.Size, LastModificationUtc = excluded.LastModificationUtc, AttributesMetadata = excluded.AttributesMetadata, ProtectedObjectGuid = excluded.ProtectedObjectGuid",
            new
            {
                path = Path.GetDirectoryName(fullName) ?? string.Empty, filename = Path.GetFileName(fullName), size,
                lastModificationUtc = lastModificationUtc.ToUniversalTime(), attributesMetadata, protectedObjectGuid
            }, cancellationToken);
    }

    public async Task<BackupDirectory?> GetDirectoryInformationAsync(string path, CancellationToken cancellationToken)
    {
        return ToUtc(await QueryFirstAsync<BackupDirectory>("SELECT * FROM BackupDirectories WHERE Path = @path", new { path }, cancellationToken));
    }

    public Task<BackupDirectory?> GetDirectoryInformationAsync(FileSystemInfoFascade directoryInfo, CancellationToken cancellationToken)
    {
        return GetDirectoryInformationAsync(directoryInfo.FullName, cancellationToken);
    }

    public async Task<BackupDirectory?> GetDirectoryInformationByGuidAsync(string protectedObjectGuid, CancellationToken cancellationToken)
    {
        return ToUtc(await QueryFirstAsync<BackupDirectory>("SELECT * FROM BackupDirectories WHERE ProtectedObjectGuid = @protectedObjectGuid",
            new { protectedObjectGuid }, cancellationToken));
    }

    public async Task<BackupFile?> GetFileInformationAsync(string fullName, CancellationToken cancellationToken)
    {
        return ToUtc(await QueryFirstAsync<BackupFile>("SELECT * FROM BackupFiles WHERE Path = @path AND Filename = @filename",
            new { path = Path.GetDirectoryName(fullName) ?? string.Empty, filename = Path.GetFileName(fullName) }, cancellationToken));
    }

    public async IAsyncEnumerable<BackupDirectory> GetAllDirectoriesAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var directory in _connection!.QueryAsyncEnumerable<BackupDirectory>("SELECT * FROM BackupDirectories", _transaction, cancellationToken))
            yield return ToUtc(directory)!;
    }

    public async IAsyncEnumerable<BackupFile> GetAllFilesAsync([EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var file in _connection!.QueryAsyncEnumerable<BackupFile>("SELECT * FROM BackupFiles", _transaction, cancellationToken))
            yield return ToUtc(file)!;
    }

    public Task DeleteDirectoryRecursiveAsync(string path, CancellationToken cancellationToken)
    {
        var trimmed = path.TrimEnd('/', '\\');
        // "/" trims to "", whose prefix "/" takes everything.
        var prefix = trimmed + (path.Contains('\\') ? '\\' : '/');
        return ExecuteAsync(
            "DELETE FROM BackupDirectories WHERE Path = @trimmed OR substr(Path, 1, length(@prefix)) = @prefix; " +
            "DELETE FROM BackupFiles WHERE Path = @trimmed OR substr(Path, 1, length(@prefix)) = @prefix;",
            new { trimmed, prefix }, cancellationToken);
    }

    public Task DeleteFileAsync(string path, string filename, CancellationToken cancellationToken)
    {
        return ExecuteAsync("DELETE FROM BackupFiles WHERE Path = @path AND Filename = @filename", new { path, filename }, cancellationToken);
    }

    /// <summary>
    /// SQLite keeps the time as text without a kind; the catalog holds UTC only.
    /// </summary>
    private static BackupDirectory? ToUtc(BackupDirectory? directory) => directory is null ? null : new BackupDirectory
    {
        Path = directory.Path, AttributesMetadata = directory.AttributesMetadata, ProtectedObjectGuid = directory.ProtectedObjectGuid,
        LastModificationUtc = DateTime.SpecifyKind(directory.LastModificationUtc, DateTimeKind.Utc)
    };

    private static BackupFile? ToUtc(BackupFile? file) => file is null ? null : new BackupFile
    {
        Path = file.Path, Filename = file.Filename, Size = file.Size, AttributesMetadata = file.AttributesMetadata,
        ProtectedObjectGuid = file.ProtectedObjectGuid, LastModificationUtc = DateTime.SpecifyKind(file.LastModificationUtc, DateTimeKind.Utc)
    };

    private Task ExecuteAsync(string sql, object? parameters, CancellationToken cancellationToken)
    {
        return LockedAsync(() => _connection!.ExecuteAsync(new CommandDefinition(sql, parameters, _transaction, cancellationToken: cancellationToken)), cancellationToken);
    }

    private Task<T?> QueryFirstAsync<T>(string sql, object parameters, CancellationToken cancellationToken)
    {
        return LockedAsync(() => _connection!.QueryFirstOrDefaultAsync<T?>(new CommandDefinition(sql, parameters, _transaction, cancellationToken: cancellationToken)), cancellationToken);
    }

    private async Task<T> LockedAsync<T>(Func<Task<T>> action, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            return await action();
        }
        finally
        {
            _lock.Release();
        }
    }
}
