/*
 * Decides whether a backup task's metadata needs recovery, and carries out that recovery.
 */
namespace Tallatix.Sbr.OsAgent.Services.BackupService.Processors
{
    interface IMetadataRecoveryProcessor
    {
        Task RecoverIfNeededAsync(BackupTask backupTask, CancellationToken cancellationToken);
        Task<bool> ShouldRecoverAsync(BackupTask backupTask, CancellationToken cancellationToken);
    }
}
