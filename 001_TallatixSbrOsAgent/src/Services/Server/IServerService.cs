/*
 * Wraps server traffic in agent-side models. Backup sends TransferObject batches of metadata and
 * then file content. Restore reads metadata as an async stream and fetches each file as a
 * RestoreObject. Task state, progress, children, directories and deletions also go to the server.
 * Unlike IRestClient.TaskSendStateAsync, SendTaskStateAsync has no task guid parameter.
 */
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.Server;

internal interface IServerService
{
    /// <summary>
    /// Takes and returns TransferObject lists, so results come back as the same model that
    /// SendFileToServerAsync accepts.
    /// </summary>
    Task<List<TransferObject>> SendMetadataBatchToServerAsync(
        List<TransferObject> transferFiles,
        CancellationToken cancellationToken);

    Task SendFileToServerAsync(TransferObject transferObject, CancellationToken cancellationToken);
    Task SendCancelAsync(string transferGuid, CancellationToken cancellationToken);

    Task SendTaskStateAsync(
        TaskStateType type,
        List<TaskStateErrorCodeDTO> errorCodes,
        DateTimeOffset? timeStamp,
        CancellationToken cancellationToken);

    IAsyncEnumerable<RestoreMetadataDTO> GetObjectsToRestoreAsync(CancellationToken cancellationToken);
    /// <summary>
    /// The lastBatch flag and the metadata travel with the guid, and the file comes back wrapped in
    /// a RestoreObject instead of a raw Stream.
    /// </summary>
    Task<RestoreObject> GetFileAsync(string guid, bool lastBatch, MetadataDTO metadata, CancellationToken cancellationToken);
    Task<ProtectedObjectDTO> GetObjectAsync(string guid, CancellationToken cancellationToken);
    /// <summary>
    /// The tuple order matches IRestClient.ProtectedObjectsTransferFinishedAsync: protected object
    /// guid first, then protected object version guid.
    /// </summary>
    Task FinishFileTransferBatchAsync(List<(string PoGuid, string PovGuid)> guids, CancellationToken cancellationToken);
    Task SendBackupProgressAsync(BackupTaskProgressRequest request, CancellationToken cancellationToken);
    Task SendRestoreProgressAsync(RestoreTaskProgressRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Here the filter comes before the token and must be passed, even as null, unlike
    /// IRestClient.ProtectedObjectGetChildren.
    /// </summary>
    Task<List<ProtectedObjectDTO>> GetChildrenAsync(
        string protectedObjectGuid,
        FilterObjects? filteredObjects,
        CancellationToken cancellationToken);

    /// <summary>
    /// ParentGuid and Attributes may be null on input, and each result carries its own optional
    /// MetadataError, so check every entry.
    /// </summary>
    Task<List<(string Path, string? ParentGuid, string ProtectedObjectGuid, MetadataError? Error)>> SendDirectoriesAsync(
        List<(string DirName, string? ParentGuid, string? Attributes, DateTime LastModificationTimeUtc)> items,
        CancellationToken cancellationToken);

    Task DeleteDirectoryAsync(string protectedObjectGuid, CancellationToken cancellationToken);
    Task DeleteFileAsync(string protectedObjectGuid, CancellationToken cancellationToken);
    /// <summary>
    /// Returns only a Task and takes a file name, whereas IRestClient.MetadataDatabaseDownloadAsync
    /// hands back a Stream.
    /// </summary>
    Task GetMetadataDatabaseFromServerAsync(string recoveryFilename, CancellationToken cancellationToken);
}
