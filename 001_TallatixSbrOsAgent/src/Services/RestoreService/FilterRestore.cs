/*
 * Decides, for each item in a restore batch, whether the item should be restored or skipped, and
 * rewrites its destination path along the way. `Filter` sends each entry to `FilterFile` or
 * `FilterDirectory` by type. Both call `BuildRestorePath`, which changes `metadata.Path` in place,
 * so the metadata that is returned already holds the target location. They then check protected
 * paths, whether the target exists and the task's restore mode. A kept item is wrapped with its
 * metadata and a skipped one with null. The directory cache is shared across every `Filter` call
 * on the same instance.
 */
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;
using Tallatix.Sbr.OsAgent.Infrastructure.Utils.ForbiddenModificationPath;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;
using Tallatix.Sbr.OsServer.Models;
using System.Collections.Concurrent;

namespace Tallatix.Sbr.OsAgent.Services.RestoreService
{
    internal class FilterRestore : IFilterRestore
    {
        private readonly ITaskProcessingContext _taskContext;
        private readonly IFilesystemProvider _filesystemProvider;
        private readonly ForbiddenModificationPathFinder _forbiddenModificationPathFinder;

        /// <summary>
        /// Maps a top-level directory's `Guid` to its source and destination full paths.
        /// `BuildRestorePath` uses it to relocate that directory's descendants. It is filled only
        /// while entries are being filtered, so a parent has to pass through `Filter` before any of
        /// its children do.
        /// </summary>
        private readonly ConcurrentDictionary<string, (string SourceDirPath, string DestDirPath)> _concurrentProcessedDirsCache;

        public FilterRestore(
            ITaskProcessingContext taskContext,
            IFilesystemProvider filesystemProvider,
            ForbiddenModificationPathFinder forbiddenModificationPathFinder)
        {
            _taskContext = taskContext;
            _filesystemProvider = filesystemProvider;
            _forbiddenModificationPathFinder = forbiddenModificationPathFinder;
            _concurrentProcessedDirsCache = new ConcurrentDictionary<string, (string SourceDirPath, string DestDirPath)>();
        }

        /// <summary>
        /// Entries run in list order. A null `List` becomes empty, and an empty result makes the
        /// method throw, so every returned sequence has at least one element.
        /// </summary>
        public IEnumerable<RestoreNullObject<MetadataDTO>> Filter(RestoreTask restoreTask, BatchMetadataDTO batchMetadata)
        {
            // `ToList` runs the whole selection right away. Path rewriting, cache registration and
            // any type exception therefore happen inside this call rather than when the caller
            // enumerates.
            var restoreBatchInfos = (batchMetadata.List ?? Enumerable.Empty<MetadataDTO>())
                .Select(metadata =>
                {
                    if (metadata.Type is null)
                    {
                        throw new InvalidOperationException($"Missing type for path '{metadata.Path}'");
                    }

                    return metadata.Type switch
                    {
                        ObjectType.File => CreateRestoreBatchInfo(batchMetadata, FilterFile(restoreTask, metadata)),
                        ObjectType.Directory => CreateRestoreBatchInfo(batchMetadata, FilterDirectory(restoreTask, metadata)),
                        _ => throw new NotImplementedException($"Type {metadata.Type} is not implemented")
                    };
                })
                .ToList();

            // Skipped entries still count here, because they are wrapped null results rather than
            // being removed from the list.
            return restoreBatchInfos.Count == 0
                ? throw new InvalidOperationException()
                : restoreBatchInfos;
        }

        /// <summary>
        /// Each entry carries the batch's `Key` and `LastBatch` flag, whatever the outcome of the
        /// filtering.
        /// </summary>
        private RestoreNullObject<MetadataDTO> CreateRestoreBatchInfo(BatchMetadataDTO batchMetadata, NullObject<MetadataDTO, object> nullObject)
            => new(batchMetadata.Key, batchMetadata.LastBatch, nullObject);

        /// <summary>
        /// The checks run in a fixed order: protected path, then existence, then restore mode. A
        /// protected directory is skipped even when it does not exist. However, `BuildRestorePath`
        /// has already run before that check, so its path is rewritten and cached anyway.
        /// </summary>
        private NullObject<MetadataDTO, object> FilterDirectory(
            RestoreTask restoreTask,
            MetadataDTO metadata)
        {
            var restoreDirectoryPath = BuildRestorePath(restoreTask, metadata);

            if (_forbiddenModificationPathFinder.IsProtectedDir(restoreDirectoryPath))
            {
                _taskContext.Logger.Warning(nameof(FilterRestore), nameof(Filter), "Skipping directory. Application directory cannot be overwritten. '{FilePath}'", restoreDirectoryPath);

                return new NullObject<MetadataDTO, object>(null);
            }

            // A missing target is always restored, whatever the restore mode.
            if (!_filesystemProvider.IsDirectoryExists(restoreDirectoryPath))
            {
                return new NullObject<MetadataDTO, object>(metadata);
            }

            // These mode rules only apply when the directory already exists at the destination.
            switch (restoreTask.RestoreMode)
            {
                case RestoreMode.Skip:
                    _taskContext.Logger.Warning(nameof(FilterRestore), nameof(Filter), "Skipping directory. Directory already exists. '{FilePath}'", restoreDirectoryPath);

                    return new NullObject<MetadataDTO, object>(null);
                case RestoreMode.Overwrite:
                    return new NullObject<MetadataDTO, object>(metadata);
                case RestoreMode.Metadata:
                {
                    var directoryInfoFascade = _filesystemProvider.GetDirectoryInfo(restoreDirectoryPath);
                    var filesystemAttributes = _filesystemProvider.GetFilesystemAttributes(directoryInfoFascade);
                    // The live attributes and the attributes stored in the metadata are compared
                    // with `==`. If they are equal, the directory is treated as unchanged and
                    // skipped.
                    var filesystemAttributesDTO = JsonHelper.ToFilesystemAttributes(metadata.Metadata);

                    if (filesystemAttributes == filesystemAttributesDTO)
                    {
                        _taskContext.Logger.Warning(nameof(FilterRestore), nameof(Filter), "Skipping folder. Folder didn't changed. '{DirectoryPath}'", restoreDirectoryPath);

                        return new NullObject<MetadataDTO, object>(null);
                    }

                    return new NullObject<MetadataDTO, object>(metadata);
                }
                default:
                    throw new NotImplementedException($"Restore mode '{restoreTask.RestoreMode}' is not implemented");
            }
        }

        /// <summary>
        /// This mirrors `FilterDirectory` but uses the file-specific protection and existence
        /// checks. The same path-then-protection-then-existence-then-mode order applies.
        /// </summary>
        private NullObject<MetadataDTO, object> FilterFile(
            RestoreTask restoreTask,
            MetadataDTO metadata)
        {
            var restoreFilePath = BuildRestorePath(restoreTask, metadata);

            if (_forbiddenModificationPathFinder.IsProtectedFile(restoreFilePath))
            {
                _taskContext.Logger.Warning(nameof(FilterRestore), nameof(Filter), "Skipping file. Application file cannot be overwritten. '{FilePath}'", restoreFilePath);

                return new NullObject<MetadataDTO, object>(null);
            }

            // A file that does not exist at the target is restored in every restore mode.
            if (!_filesystemProvider.IsFileExists(restoreFilePath))
            {
                return new NullObject<MetadataDTO, object>(metadata);
            }

            switch (restoreTask.RestoreMode)
            {
                case RestoreMode.Skip:
                    _taskContext.Logger.Warning(nameof(FilterRestore), nameof(Filter), "Skipping file. File already exists. '{FilePath}'", restoreFilePath);

                    return new NullObject<MetadataDTO, object>(null);
                case RestoreMode.Overwrite:
                    return new NullObject<MetadataDTO, object>(metadata);
                case RestoreMode.Metadata:
                {
                    // In `Metadata` mode, content is never compared, only the filesystem
                    // attributes. A file whose attributes match is skipped even if its content
                    // differs.
                    var fileInfoFascade = _filesystemProvider.GetFileInfo(restoreFilePath);
                    var filesystemAttributes = _filesystemProvider.GetFilesystemAttributes(fileInfoFascade);
                    var filesystemAttributesDTO = JsonHelper.ToFilesystemAttributes(metadata.Metadata);

                    if (filesystemAttributes == filesystemAttributesDTO)
                    {
                        _taskContext.Logger.Warning(nameof(FilterRestore), nameof(Filter), "Skipping file. File didn't changed. '{FilePath}'", restoreFilePath);

                        return new NullObject<MetadataDTO, object>(null);
                    }

                    return new NullObject<MetadataDTO, object>(metadata);
                }
                default:
                    throw new NotImplementedException($"Restore mode '{restoreTask.RestoreMode}' is not implemented");
            }
        }

        /// <summary>
        /// Returns the Unix-form full target path and rewrites `metadata.Path` to the target
        /// directory as a side effect. A null `Name` throws, and a null `Path` is treated as empty.
        /// </summary>
        private string BuildRestorePath(RestoreTask restoreTask, MetadataDTO metadata)
        {
            ArgumentNullException.ThrowIfNull(metadata.Name);

            metadata.Path ??= string.Empty;

            // With no restore path set, the item goes back to where it came from. For example,
            // path `/home/u` and name `a.txt` give `/home/u/a.txt`.
            if (string.IsNullOrEmpty(restoreTask.RestorePath))
            {
                return Path.Combine(metadata.Path, metadata.Name).ToUnixPath();
            }

            // This keeps the whole original directory structure beneath the restore path. The root
            // of the source path is trimmed first so that `Path.Combine` does not discard
            // `RestorePath`.
            if (restoreTask.RestoreOriginalPath)
            {
                var trimmedRoot = PathHelper.TrimRoot(metadata.Path);
                metadata.Path = Path
                    .Combine(restoreTask.RestorePath, trimmedRoot)
                    .ToUnixPath();

                return Path.Combine(metadata.Path, metadata.Name).ToUnixPath();
            }

            // The source full path is computed before `metadata.Path` is overwritten, so a cache
            // entry records where the directory originally lived.
            var sourceFullPath = Path
                .Combine(metadata.Path, metadata.Name)
                .ToUnixPath();

            // A descendant of a mapped directory swaps the source prefix for the destination one.
            // Example: source /data/a/docs mapped to /restore/docs turns child path
            // /data/a/docs/sub into /restore/docs/sub. The parent must be filtered before its
            // children. Only the leading source path is swapped, compared in the Unix form it was
            // recorded in.
            if (_concurrentProcessedDirsCache.TryGetValue(metadata.IncludeInRestoreParentGuid ?? "", out var tuple))
            {
                var childPath = metadata.Path.ToUnixPath();
                if (childPath.StartsWith(tuple.SourceDirPath))
                    metadata.Path = tuple.DestDirPath + childPath[tuple.SourceDirPath.Length..];

                return Path.Combine(metadata.Path, metadata.Name).ToUnixPath();
            }

            // An entry with no cached parent is placed directly under the restore path. For
            // example, path `/home/u`, name `report.txt` and restore path `/restore` give
            // `/restore/report.txt`.
            metadata.Path = restoreTask.RestorePath;

            var destFullPath = Path
                .Combine(metadata.Path, metadata.Name)
                .ToUnixPath();

            // Only directories without a parent `Guid` are registered. Nested directories are
            // relocated through their top-level ancestor's entry instead. `TryAdd` keeps the first
            // mapping if the same `Guid` shows up again.
            if (metadata.IncludeInRestoreParentGuid is null && metadata.Type == ObjectType.Directory)
            {
                _concurrentProcessedDirsCache.TryAdd(metadata.Guid!, (SourceDirPath: sourceFullPath, DestDirPath: destFullPath));
            }

            return destFullPath;
        }
    }
}
