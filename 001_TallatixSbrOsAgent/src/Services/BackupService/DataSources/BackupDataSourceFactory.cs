/*
 * Picks the data sources for a backup run and returns them as a primary and fallback pair. When
 * the changed-files toggle is off, or the changed-files provider reports itself unavailable, the
 * injected filesystem source fills both slots. Otherwise the single backup root is validated
 * through the provider. A changed-files source is then built from that root, the shared processors
 * and the task context, and becomes primary, with the filesystem source kept as fallback. The
 * changed-files source is created anew on each call, while the filesystem source is the one
 * injected instance.
 */
using Microsoft.FeatureManagement;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Providers.FeatureToggle;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;
using Tallatix.Sbr.OsAgent.Services.BackupService.DataSources.ChangedFiles;
using Tallatix.Sbr.OsAgent.Services.BackupService.Processors;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.BackupService.DataSources;

/// <summary>
/// Builds the prepared source plan for the current backup run.
/// </summary>
/// <remarks>
/// The factory keeps feature-flag and runtime fallback decisions outside the main backup loop.
/// </remarks>
internal sealed class BackupDataSourceFactory : IBackupDataSourceFactory
{
    private readonly IFeatureManager _featureManager;
    private readonly IChangedFilesProvider _changedFilesProvider;
    private readonly FilesystemBackupDataSource _filesystemBackupDataSource;
    private readonly IFilesystemProvider _fileSystemProvider;
    private readonly IUniqueFileProcessor _uniqueFileProcessor;
    private readonly IDeletedObjectsProcessor _deletedObjectsProcessor;
    private readonly ITaskProcessingContext _taskContext;

    public BackupDataSourceFactory(IFeatureManager featureManager, IChangedFilesProvider changedFilesProvider, FilesystemBackupDataSource filesystemBackupDataSource, IFilesystemProvider fileSystemProvider, IUniqueFileProcessor uniqueFileProcessor, IDeletedObjectsProcessor deletedObjectsProcessor,
        ITaskProcessingContext taskContext)
    {
        _featureManager = featureManager;
        _changedFilesProvider = changedFilesProvider;
        _filesystemBackupDataSource = filesystemBackupDataSource;
        _fileSystemProvider = fileSystemProvider;
        _uniqueFileProcessor = uniqueFileProcessor;
        _deletedObjectsProcessor = deletedObjectsProcessor;
        _taskContext = taskContext;
    }

    /// <summary>
    /// Chooses between filesystem scanning and changed-files mode for the current task.
    /// </summary>
    /// <param name="pathsToBackup">Normalized includes for the backup task.</param>
    /// <param name="cancellationToken">Token used to cancel changed-files preflight work.</param>
    /// <returns>Primary mode and fallback mode pair.</returns>
    public async Task<BackupDataSourcePlan> CreateAsync(IReadOnlyList<BackupService.DirectoryWithIncludes> pathsToBackup, CancellationToken cancellationToken)
    {
        // The toggle is checked first, so when the feature is off the provider's availability is
        // never read and any number of roots is accepted. Either negative answer yields a plan
        // whose primary and fallback are the same filesystem source.
        if (await _featureManager.IsEnabledAsync(FeatureToggleId.UseChangedFilesList) == false || _changedFilesProvider.IsAvailable == false)
        {
            return new BackupDataSourcePlan(_filesystemBackupDataSource, _filesystemBackupDataSource);
        }

        // Changed-files mode handles exactly one root, so zero or two roots throw here rather than
        // one being picked. This check also means the Single() call below cannot fail.
        if (pathsToBackup.Count != 1)
        {
            throw new InvalidOperationException($"Changed files backup requires exactly one backup root, found {pathsToBackup.Count}");
        }

        var pathAndFilters = pathsToBackup.Single();
        _taskContext.Logger.Information("Using changed files list for backup root '{RootPath}'", pathAndFilters.Directory);

        // This is awaited before construction, so anything it throws ends CreateAsync before a
        // changed-files source exists.
        await _changedFilesProvider.ValidateAsync(pathAndFilters.Directory, cancellationToken);

        var dataSource = new ChangedFiles.ChangedFilesBackupDataSource(
            pathAndFilters,
            _changedFilesProvider,
            _fileSystemProvider,
            _uniqueFileProcessor,
            _deletedObjectsProcessor,
            _taskContext);

        // The filesystem source takes the fallback slot in both branches.
        return new BackupDataSourcePlan(dataSource, _filesystemBackupDataSource);
    }
}
