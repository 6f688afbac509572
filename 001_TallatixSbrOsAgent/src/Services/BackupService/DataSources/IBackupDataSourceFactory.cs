/*
 * Builds a backup data source plan, asynchronously, from the directories selected for backup.
 */
namespace Tallatix.Sbr.OsAgent.Services.BackupService.DataSources
{
    interface IBackupDataSourceFactory
    {
        Task<BackupDataSourcePlan> CreateAsync(IReadOnlyList<BackupService.DirectoryWithIncludes> pathsToBackup, CancellationToken cancellationToken);
    }
}
