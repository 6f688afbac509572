/*
 * Supplies the entries to back up, and the paths to treat as deleted, for one configured
 * directory, using a changed-files feed instead of a full scan. Each path re-reads the provider's
 * changes for that directory. The backup source skips deletions, while the deletion pass keeps
 * only deletions and the old paths of renames. Entries that still exist are yielded with the
 * directory's include rules, and renamed directories are also scanned. A set kept for each
 * enumeration drops repeated full names, and files go through the unique-file processor. A change
 * whose path no longer exists is logged as a warning.
 */
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Services.BackupService.Processors;
using Akka.Streams.Dsl;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;

namespace Tallatix.Sbr.OsAgent.Services.BackupService.DataSources.ChangedFiles;

internal sealed class ChangedFilesBackupDataSource(
    BackupService.DirectoryWithIncludes pathAndFilters,
    IChangedFilesProvider changedFilesProvider,
    IFilesystemProvider fileSystemProvider,
    IUniqueFileProcessor uniqueFileProcessor,
    IDeletedObjectsProcessor deletedObjectsProcessor,
    ITaskProcessingContext taskContext
) : IBackupDataSource
{
    private readonly BackupService.DirectoryWithIncludes _pathAndFilters = pathAndFilters;
    private readonly IChangedFilesProvider _changedFilesProvider = changedFilesProvider;
    private readonly IFilesystemProvider _fileSystemProvider = fileSystemProvider;
    private readonly IUniqueFileProcessor _uniqueFileProcessor = uniqueFileProcessor;

    private readonly IDeletedObjectsProcessor _deletedObjectsProcessor = deletedObjectsProcessor;

    private readonly ITaskProcessingContext _taskContext = taskContext;

    public string Description => "reading changed files";

    /// <summary>
    /// The directory list argument is ignored; the source always reads changes for this instance's
    /// directory. The lambda defers enumeration until the stream runs.
    /// </summary>
    public Source<
        (
            FileSystemInfoFascade fileSystemInfo,
            List<RulePair> globalIncludeRules
        ),
        Akka.NotUsed
    > CreateSource(
        IReadOnlyList<BackupService.DirectoryWithIncludes> _,
        CancellationToken cancellationToken
    ) =>
        Source.From(
            () => ReadFilesToBackupAsync(cancellationToken)
        );

    public Task ProcessDeletedObjectsAsync(
        List<RulePair> includeRules,
        List<RulePair> excludeRules,
        CancellationToken cancellationToken
    ) => _deletedObjectsProcessor.ProcessDeletedObjectsByPathAsync(
        ReadDeletedPathsAsync(cancellationToken),
        includeRules,
        excludeRules,
        cancellationToken
    );

    /// <summary>
    /// A rename yields its old path, since that location no longer holds the object. A rename
    /// without an old path throws, which ends the enumeration with that exception.
    /// </summary>
    private async IAsyncEnumerable<string> ReadDeletedPathsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken
    )
    {
        await foreach (var changedFile in ReadChangedFilesAsync(cancellationToken))
        {
            if (changedFile.OperationType is ChangedFileOperation.DELETE)
                yield return changedFile.Path;

            else if (changedFile.OperationType is ChangedFileOperation.RENAME)
                yield return changedFile.OldPath
                    ?? throw new InvalidOperationException("Old path is required for a renamed object");
        }
    }

    private async IAsyncEnumerable<(
        FileSystemInfoFascade fileSystemInfo,
        List<RulePair> globalIncludeRules
    )> ReadFilesToBackupAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken
    )
    {
        // The comparison is ordinal, so two paths that differ only in case count as separate
        // entries.
        var visited = new HashSet<string>(StringComparer.Ordinal);

        await foreach (var changedFile in ReadChangedFilesAsync(cancellationToken))
        {
            if (changedFile.OperationType is ChangedFileOperation.DELETE)
                continue;

            // The directory check comes before the file check. A changed directory that was not
            // renamed is yielded on its own, without its contents.
            if (_fileSystemProvider.IsDirectoryExists(changedFile.Path))
            {
                // Return directory

                var directory = _fileSystemProvider.GetDirectoryInfo(changedFile.Path);

                // Directories are deduplicated here but never passed to the unique-file processor.
                if (visited.Add(directory.FullName))
                    yield return (
                        directory,
                        _pathAndFilters.IncludeRules
                    );

                if (changedFile.OperationType is not ChangedFileOperation.RENAME)
                    continue;

                // Scan renamed directory

                foreach (var scannedEntry in _fileSystemProvider.ScanPath(
                    changedFile.Path,
                    _pathAndFilters.IncludeMountedFilesystems
                ))
                {
                    // The visited check runs before marking, so the processor is asked at most
                    // once per full name in this enumeration.
                    if (!visited.Add(scannedEntry.FullName))
                        continue;

                    if (!MarkFileForProcessing(scannedEntry))
                        continue;

                    yield return (
                        scannedEntry,
                        _pathAndFilters.IncludeRules
                    );
                }

                continue;
            }

            // Return file or a symbolic link

            if (_fileSystemProvider.IsFileExists(changedFile.Path))
            {
                var fileSystemInfo = _fileSystemProvider.GetFileInfo(changedFile.Path);

                if (!visited.Add(fileSystemInfo.FullName))
                    continue;

                if (!MarkFileForProcessing(fileSystemInfo))
                    continue;

                yield return (
                    fileSystemInfo,
                    globalIncludeRules: _pathAndFilters.IncludeRules
                );

                continue;
            }

            // Reached when the path is neither an existing directory nor an existing file. The
            // change is only logged and is not reported as a deletion.
            _taskContext.Logger.Warning(
                "ChangedFilesBackupDataSource",
                "ReadFilesToBackupAsync",
                "Changed object no longer exists: '{Path}'",
                changedFile.Path
            );
        }
    }

    private IAsyncEnumerable<ResolvedChangedFile> ReadChangedFilesAsync(
        CancellationToken cancellationToken
    ) => _changedFilesProvider.ReadAsync(
        _pathAndFilters.Directory,
        cancellationToken
    );

    /// <summary>
    /// Returns true without asking the processor for anything that is not a file with file info,
    /// such as a directory. For a real file, the processor's mark result decides: false skips the
    /// file.
    /// </summary>
    private bool MarkFileForProcessing(
        FileSystemInfoFascade? fileSystemInfo
    ) =>
        fileSystemInfo is not { IsFile: true, FileInfo: not null }
        || _uniqueFileProcessor.MarkProcessingFile(fileSystemInfo.FileInfo.FullName);
}
