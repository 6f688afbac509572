using Tallatix.Sbr.OsAgent.Database.Models;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.Logger;

namespace Tallatix.Sbr.OsAgent.Services;

/// <summary>
/// The local catalog of what was backed up, and the properties of the agent. The work of one task
/// runs in one transaction: CommitTransactionAsync keeps it, DisposeAsync drops what was not
/// committed.
/// </summary>
internal interface IDatabaseService : IAsyncDisposable
{
    delegate IDatabaseService Factory(ILogger logger);

    /// <summary>
    /// Opens the database file, applies the migrations and starts the transaction.
    /// </summary>
    Task InitializeDatabaseAsync(CancellationToken cancellationToken);

    Task CommitTransactionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Null when the property was never stored.
    /// </summary>
    Task<T?> GetPropertyValueAsync<T>(PropertyKey key, CancellationToken cancellationToken) where T : struct;

    Task SetPropertyAsync<T>(PropertyKey key, T value, CancellationToken cancellationToken);

    /// <summary>
    /// Empties the catalog; the properties stay.
    /// </summary>
    Task CleanDatabaseAsync(CancellationToken cancellationToken);

    Task ConfirmDirectoryServerBackupAsync(string path, string protectedObjectGuid, DateTime lastModificationUtc, string? attributesMetadata, CancellationToken cancellationToken);

    Task ConfirmFileServerBackupAsync(TransferObject transferObject, CancellationToken cancellationToken);

    Task ConfirmFileServerBackupAsync(string fullName, string? attributesMetadata, string protectedObjectGuid, long size, DateTime lastModificationUtc, BackupAction action, CancellationToken cancellationToken);

    Task<BackupDirectory?> GetDirectoryInformationAsync(string path, CancellationToken cancellationToken);

    Task<BackupDirectory?> GetDirectoryInformationAsync(FileSystemInfoFascade directoryInfo, CancellationToken cancellationToken);

    Task<BackupDirectory?> GetDirectoryInformationByGuidAsync(string protectedObjectGuid, CancellationToken cancellationToken);

    Task<BackupFile?> GetFileInformationAsync(string fullName, CancellationToken cancellationToken);

    IAsyncEnumerable<BackupDirectory> GetAllDirectoriesAsync(CancellationToken cancellationToken);

    IAsyncEnumerable<BackupFile> GetAllFilesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Removes the directory and everything recorded beneath it: "/a/b" takes "/a/b/c" but not
    /// "/a/bc".
    /// </summary>
    Task DeleteDirectoryRecursiveAsync(string path, CancellationToken cancellationToken);

    Task DeleteFileAsync(string path, string filename, CancellationToken cancellationToken);
}
