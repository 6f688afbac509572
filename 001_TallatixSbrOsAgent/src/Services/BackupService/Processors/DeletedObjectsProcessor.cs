/*
 * Removes backed-up directories and files from both the server and the local metadata database.
 * One entry point sweeps every stored directory, then every stored file, and deletes those that
 * match the include/exclude policy but no longer exist on disk. The other takes an explicit stream
 * of paths and deletes the matching records without checking the disk. Both pass each deletion to
 * one of two helpers. These report progress, ask the server to delete the object by its
 * protected-object GUID, and then drop the local record.
 */
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Database.Models;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.Progress.Models;
using Tallatix.Sbr.OsAgent.Providers.Progress;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions;
using System.Runtime.CompilerServices;
using Tallatix.Sbr.OsAgent.Services.BackupService.Processors;
using Tallatix.Sbr.OsAgent.Services.Server;

namespace Tallatix.Sbr.OsAgent.Services.BackupService.Processors
{
    internal class DeletedObjectsProcessor : IDeletedObjectsProcessor
    {
        /// <summary>
        /// Supplies the metadata database, logger and error handler shared with the rest of the
        /// running task.
        /// </summary>
        private readonly ITaskProcessingContext _taskContext;
        private readonly IFilterBackup _filterBackup;
        private readonly IFilesystemProvider _fileSystemProvider;
        private readonly IBackupProgressProvider _progressProvider;
        private readonly IServerService _serverService;

        public DeletedObjectsProcessor(ITaskProcessingContext taskContext, IFilterBackup filterBackup, IFilesystemProvider fileSystemProvider, IBackupProgressProvider progressProvider, IServerService serverService)
        {
            _taskContext = taskContext;
            _filterBackup = filterBackup;
            _fileSystemProvider = fileSystemProvider;
            _progressProvider = progressProvider;
            _serverService = serverService;
        }

        public async Task ProcessDeletedObjectsAsync(List<RulePair> includeRules, List<RulePair> excludeRules, CancellationToken cancellationToken)
        {
            // Directories are walked before files. Stored paths are converted to forward slashes
            // before the policy match and the existence check.
            await foreach (BackupDirectory backupDirectory in _taskContext.Database.GetAllDirectoriesAsync(cancellationToken))
            {
                var path = backupDirectory.Path.ToUnixPath();

                if (_filterBackup.ShouldDirectoryProcessMatchByPolicy(includeRules, excludeRules, path) && !_fileSystemProvider.IsDirectoryExists(path))
                {
                    await DeleteDirectoryAsync(backupDirectory, cancellationToken);
                }
            }

            await foreach (BackupFile backupFile in _taskContext.Database.GetAllFilesAsync(cancellationToken))
            {
                // The file's full path is rebuilt from its stored folder and file name.
                var path = Path.Combine(backupFile.Path, backupFile.Filename).ToUnixPath();

                if (_filterBackup.ShouldFileProcessedMatchByPolicy(includeRules, excludeRules, path) && !_fileSystemProvider.IsFileExists(path))
                {
                    await DeleteFileAsync(backupFile, cancellationToken);
                }
            }
        }

        public async Task ProcessDeletedObjectsByPathAsync(IAsyncEnumerable<string> paths, List<RulePair> includeRules, List<RulePair> excludeRules, CancellationToken cancellationToken)
        {
            // Ordinal set, so a path repeated in the stream is handled once; paths that differ
            // only in case count as different.
            HashSet<string> processedPaths = new(StringComparer.Ordinal);

            await foreach (string path in paths.WithCancellation(cancellationToken))
            {
                if (!processedPaths.Add(path))
                {
                    continue;
                }

                // A path is looked up as a directory first and only then as a file, so a directory
                // record takes precedence. Paths are used as given, without ToUnixPath, and the
                // disk is not checked.
                var backupDirectory = await _taskContext.Database.GetDirectoryInformationAsync(path, cancellationToken);
                if (backupDirectory is not null)
                {
                    if (_filterBackup.ShouldDirectoryProcessMatchByPolicy(includeRules, excludeRules, path))
                    {
                        await DeleteDirectoryAsync(backupDirectory, cancellationToken);
                    }

                    continue;
                }

                var backupFile = await _taskContext.Database.GetFileInformationAsync(path, cancellationToken);
                if (backupFile is not null)
                {
                    if (_filterBackup.ShouldFileProcessedMatchByPolicy(includeRules, excludeRules, path))
                    {
                        await DeleteFileAsync(backupFile, cancellationToken);
                    }

                    continue;
                }

                // Paths unknown to the database are only logged, not treated as errors.
                _taskContext.Logger.Debug("DeletedObjectsProcessor", nameof(ProcessDeletedObjectsByPathAsync), "Object to delete is not present in metadata database: '{Path}'", [path]);
            }
        }

        /// <summary>
        /// Counts the directory in the total, asks the server to delete it, then removes the local
        /// record by path and counts it as processed. A missing GUID throws before anything is
        /// counted.
        /// </summary>
        private async Task DeleteDirectoryAsync(BackupDirectory backupDirectory, CancellationToken cancellationToken)
        {
            _taskContext.Logger.Debug("DeletedObjectsProcessor", nameof(DeleteDirectoryAsync), "Directory to delete '{Path}'", [backupDirectory.Path]);

            if (backupDirectory.ProtectedObjectGuid is null)
            {
                throw new InvalidOperationException($"Missing {nameof(backupDirectory.ProtectedObjectGuid)} for directory in path '{backupDirectory.Path}'");
            }

            _progressProvider.ReportProgress(new BackupProgressValue() { TotalDirectories = 1 });

            try
            {
                await _serverService.DeleteDirectoryAsync(backupDirectory.ProtectedObjectGuid, cancellationToken);
            }
            catch (ServerException ex) when(ex.ErrorResponse.ErrorCode == (int)ErrorCode.OBJECT_NOT_FOUND)
            {
                // Only OBJECT_NOT_FOUND from the server is absorbed. It is logged, counted as
                // failed and recorded against the GUID, and the local record is still removed and
                // counted as processed below. Any other exception leaves the record in place, with
                // the directory counted only in the total.
                _taskContext.Logger.Error("DeletedObjectsProcessor", nameof(DeleteDirectoryAsync), "Directory with id '{ObjectGuid}' not found on the server: '{Message}'", [backupDirectory.ProtectedObjectGuid, ex.ErrorResponse.Message]);
                _progressProvider.ReportProgress(new BackupProgressValue() { FailedDirectories = 1 });
                _taskContext.ErrorHandler.SetError(backupDirectory.ProtectedObjectGuid, ex);
            }

            await _taskContext.Database.DeleteDirectoryRecursiveAsync(backupDirectory.Path, cancellationToken);
            _progressProvider.ReportProgress(new BackupProgressValue() { ProcessedDirectories = 1 });
        }

        /// <summary>
        /// Follows the same steps as DeleteDirectoryAsync for a single file, using the file
        /// counters and removing the record by folder and file name.
        /// </summary>
        private async Task DeleteFileAsync(BackupFile backupFile, CancellationToken cancellationToken)
        {
            var path = Path.Combine(backupFile.Path, backupFile.Filename).ToUnixPath();

            _taskContext.Logger.Debug("DeletedObjectsProcessor", nameof(DeleteFileAsync), "File to delete '{Path}'", [path]);

            if (backupFile.ProtectedObjectGuid is null)
            {
                throw new InvalidOperationException($"Missing {nameof(backupFile.ProtectedObjectGuid)} for file in path '{path}'");
            }

            _progressProvider.ReportProgress(new BackupProgressValue() { TotalFiles = 1 });
            
            try
            {
                await _serverService.DeleteFileAsync(backupFile.ProtectedObjectGuid, cancellationToken);
            }
            catch (ServerException ex) when(ex.ErrorResponse.ErrorCode == (int)ErrorCode.OBJECT_NOT_FOUND)
            {
                // Same not-found handling as for directories: a file the server no longer knows is
                // still dropped from the local database.
                _taskContext.Logger.Error("DeletedObjectsProcessor", nameof(DeleteFileAsync), "File with id '{ObjectGuid}' not found on the server: '{Message}'", [backupFile.ProtectedObjectGuid, ex.ErrorResponse.Message]);
                _progressProvider.ReportProgress(new BackupProgressValue() { FailedFiles = 1 });
                _taskContext.ErrorHandler.SetError(backupFile.ProtectedObjectGuid, ex);
            }
            
            await _taskContext.Database.DeleteFileAsync(backupFile.Path, backupFile.Filename, cancellationToken);
            _progressProvider.ReportProgress(new BackupProgressValue() { ProcessedFiles = 1 });
        }
    }
}
