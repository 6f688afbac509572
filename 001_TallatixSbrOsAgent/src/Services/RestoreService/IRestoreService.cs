/*
 * Restore service contract: a default task state and an async restore of one task.
 */
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.RestoreService
{
    interface IRestoreService
    {
        TaskStateType DefaultTaskStateType { get; }
        Task RestoreAsync(RestoreTask restoreTask, CancellationToken cancellationToken);
    }
}
