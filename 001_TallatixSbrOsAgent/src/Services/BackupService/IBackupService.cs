using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.BackupService;

/// <summary>
/// BackupAsync returns no result, so the outcome shows in task state. DefaultTaskStateType is the
/// state set on success.
/// </summary>
internal interface IBackupService
{
    /// <summary>
    /// Gets the default task state type for the service.
    /// It represents the default value for ObjectTaskState(or BackupMetadataTaskState for instant job) if backup is completed successfully.
    /// </summary>
    TaskStateType DefaultTaskStateType { get; }

    /// <summary>
    /// Performs a server backup.
    /// </summary>
    /// <param name="backupTask">Task to run.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Task.</returns>
    Task BackupAsync(BackupTask backupTask, CancellationToken cancellationToken);
}
