using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Akka.Streams.Dsl;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Services.BackupService.Processors;

namespace Tallatix.Sbr.OsAgent.Services.BackupService.DataSources;

/// <summary>
/// Filesystem-driven backup source.
/// </summary>
internal sealed class FilesystemBackupDataSource : IBackupDataSource
{
    private readonly IFilesystemProvider _fileSystemProvider;
    private readonly IUniqueFileProcessor _uniqueFileProcessor;
    private readonly IDeletedObjectsProcessor _deletedObjectsProcessor;

    /// <summary>
    /// Creates the filesystem backup source.
    /// </summary>
    /// <param name="fileSystemProvider">Filesystem scanner and metadata provider.</param>
    /// <param name="uniqueFileProcessor">Deduplicates files already scheduled for upload.</param>
    /// <param name="deletedObjectsProcessor">Removes database entries for objects deleted on disk.</param>
    public FilesystemBackupDataSource(IFilesystemProvider fileSystemProvider, IUniqueFileProcessor uniqueFileProcessor, IDeletedObjectsProcessor deletedObjectsProcessor)
    {
        _fileSystemProvider = fileSystemProvider;
        _uniqueFileProcessor = uniqueFileProcessor;
        _deletedObjectsProcessor = deletedObjectsProcessor;
    }

    /// <summary>
    /// Human-readable source mode name used by progress and logs.
    /// </summary>
    public string Description => "scanning filesystem";

    /// <summary>
    /// Emits candidate items by scanning the selected filesystem paths.
    /// </summary>
    /// <param name="pathsToBackup">Normalized includes for the backup task.</param>
    /// <param name="cancellationToken">Token used to stop scanning and downstream work.</param>
    /// <returns>Stream of filesystem entries paired with their applicable include rules.</returns>
    public Source<(FileSystemInfoFascade, List<RulePair>), Akka.NotUsed> CreateSource(IReadOnlyList<BackupService.DirectoryWithIncludes> pathsToBackup, CancellationToken cancellationToken)
    {
        // The enumerable is lazy, so scanning runs only as the stream pulls elements.
        return Source.From(GetFilesToBackup(pathsToBackup, cancellationToken));
    }

    /// <summary>
    /// Removes database entries for objects that no longer exist or no longer match the rules.
    /// </summary>
    /// <param name="includeRules">Include rules for paths.</param>
    /// <param name="excludeRules">Exclusion rules that prevent backup.</param>
    /// <param name="cancellationToken">Token used to cancel cleanup work.</param>
    /// <returns>A task that completes when cleanup is finished.</returns>
    public Task ProcessDeletedObjectsAsync(List<RulePair> includeRules, List<RulePair> excludeRules, CancellationToken cancellationToken)
    {
        return _deletedObjectsProcessor.ProcessDeletedObjectsAsync(includeRules, excludeRules, cancellationToken);
    }

    /// <summary>
    /// Produces candidate files and directories for chunking and metadata upload.
    /// </summary>
    /// <param name="pathsToBackup">Paths and include rules to scan.</param>
    /// <param name="cancellationToken">Token used to stop scanning.</param>
    /// <returns>Enumerable of scanned file-system entries and their include rules.</returns>
    private IEnumerable<(FileSystemInfoFascade, List<RulePair>)> GetFilesToBackup(IReadOnlyList<BackupService.DirectoryWithIncludes> pathsToBackup, CancellationToken cancellationToken)
    {
        foreach (var pathAndFilters in pathsToBackup)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The root directory entry comes before its contents. A root on a non-local filesystem
            // is skipped entirely when mounted filesystems are excluded.
            if (_fileSystemProvider.IsDirectoryExists(pathAndFilters.Directory))
            {
                if (pathAndFilters.IncludeMountedFilesystems == false && _fileSystemProvider.IsLocalFilesystem(pathAndFilters.Directory) == false)
                {
                    continue;
                }

                var rootDirectory = _fileSystemProvider.GetDirectoryInfo(pathAndFilters.Directory);

                yield return (rootDirectory, pathAndFilters.IncludeRules);
            }

            // ScanPath runs even when the root directory check failed, so the scanner decides what
            // a missing root yields.
            foreach (var file in _fileSystemProvider.ScanPath(pathAndFilters.Directory, pathAndFilters.IncludeMountedFilesystems))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Nulls, directories and entries without FileInfo pass through without being
                // marked. A file that is already marked is dropped, and a newly marked file must
                // be unmarked downstream.
                if (file == null || file.IsFile == false || file.FileInfo == null || _uniqueFileProcessor.MarkProcessingFile(file.FileInfo.FullName))
                {
                    yield return (file, pathAndFilters.IncludeRules);
                }
            }
        }
    }
}
