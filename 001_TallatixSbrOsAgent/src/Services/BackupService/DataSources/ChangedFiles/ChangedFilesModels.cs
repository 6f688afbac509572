/*
 * Defines the four kinds of change a changed-file entry can record, and a provider contract that
 * checks a root path and streams its resolved changed files.
 */
namespace Tallatix.Sbr.OsAgent.Services.BackupService.DataSources.ChangedFiles
{
    enum ChangedFileOperation
    {
        ADD,
        DELETE,
        MODIFY,
        RENAME
    }

    interface IChangedFilesProvider
    {
        bool IsAvailable { get; }
        Task ValidateAsync(string rootPath, CancellationToken cancellationToken);
        /// <summary>
        /// The changes come back as an async stream, so a caller can read entries one at a time as
        /// they arrive.
        /// </summary>
        IAsyncEnumerable<ResolvedChangedFile> ReadAsync(string rootPath, CancellationToken cancellationToken);
    }
}
