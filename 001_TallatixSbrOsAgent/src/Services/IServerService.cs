/*
 * Agent-side calls to the server for backup and restore tasks. For a backup, file metadata is sent
 * in batches and file content one object at a time, and directories are created or deleted one by
 * one; for a restore, the agent lists the objects to restore, fetches each file's content and
 * reports finished ones by GUID in batches. Both kinds of task report progress and task state
 * through it.
 */
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services;

internal interface IServerService
{
    /// <summary>
    /// ServerService returns the same list with ProtectedObjectGuid set on every entry, or throws.
    /// </summary>
    Task<List<TransferObject>> SendMetadataBatchToServerAsync(List<TransferObject> transferFiles, CancellationToken cancellationToken);
    Task<TransferObject> SendFileToServerAsync(TransferObject transferObject, CancellationToken cancellationToken);
    Task SendTaskStateAsync(TaskStateType type, List<TaskStateErrorCodeDTO> errorCodes, CancellationToken cancellationToken);
    IAsyncEnumerable<MetadataDTO> GetObjectsToRestoreAsync(CancellationToken cancellationToken);
    Task<RestoreObject> GetFileAsync(MetadataDTO metadata, CancellationToken cancellationToken);
    Task GetFileFinishBatchAsync(List<string> guids, CancellationToken cancellationToken);
    Task SendBackupProgressAsync(BackupTaskProgressRequest request, CancellationToken cancellationToken);
    Task SendRestoreProgressAsync(RestoreTaskProgressRequest request, CancellationToken cancellationToken);
    Task<List<ProtectedObjectDTO>> GetChildrenAsync(string protectedObjectGuid, FilterObjects? filteredObjects, CancellationToken cancellationToken);
    Task<string> SendDirectoryAsync(string name, string parentGuid, string metadata, DateTime lastWriteTimeUtc, CancellationToken cancellationToken);
    Task DeleteDirectoryAsync(string protectedObjectGuid, CancellationToken cancellationToken);
    Task DeleteFileAsync(string protectedObjectGuid, CancellationToken cancellationToken);
}
