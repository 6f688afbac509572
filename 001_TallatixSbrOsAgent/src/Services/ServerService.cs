/*
 * Implements IServerService on top of IRestClient, with most methods forwarding their arguments
 * and mapping the reply. The metadata batch builds one request per file, copies each returned
 * ProtectedObjectGuid onto the object with the matching TransferGuid, and fails if any object is
 * left without one. File upload sends an empty body for links, and directory deletion waits on a
 * server-side job by polling its status. The task context is used only to log that wait.
 */
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Services.RestClientService;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services;

internal class ServerService : IServerService
{
    private readonly IRestClient _restClient;
    private readonly ITaskProcessingContext _taskContext;

    public ServerService(IRestClient restClient, ITaskProcessingContext taskContext)
    {
        _restClient = restClient;
        _taskContext = taskContext;
    }

    /// <summary>
    /// Example: for three files whose response lists only two TransferGuids, the third keeps a null
    /// ProtectedObjectGuid and the call throws naming its path; a response GUID absent from the
    /// batch throws as well.
    /// </summary>
    public async Task<List<TransferObject>> SendMetadataBatchToServerAsync(List<TransferObject> transferFiles, CancellationToken cancellationToken)
    {
        var fileMetadataRequest = transferFiles
            .Select(s =>
            {
                // Files without attributes send null metadata.
                var metadata = s.Attributes?.GetMetadata();
                return new FileMetadataRequest
                {
                    TransferGuid = s.TransferGuid,
                    Name = s.FileInfo.Name,
                    Type = ObjectType.File,
                    ParentGuid = s.ParentGuid,
                    ModificationTime = s.FileInfo.LastWriteTimeUtc.ToUtcUnixTimeMilliseconds(),
                    Size = s.FileInfo.IsLink() ? 0 : s.FileInfo.Length,
                    Metadata = metadata
                };
            })
            .ToList();
        var filesResponse = await _restClient
            .ProtectedObjectMetadataBatchSendAsync(fileMetadataRequest, cancellationToken);
        foreach (var fileResponse in filesResponse)
        {
            // SingleOrDefault also throws if two files in the batch share a TransferGuid.
            var transferObject = transferFiles.SingleOrDefault(w => w.TransferGuid == fileResponse.TransferGuid);
            if (transferObject is null)
                throw new InvalidOperationException($"Can't find transfer file with TransferGuid '{fileResponse.TransferGuid}'");

            // The caller's objects are updated in place, and the returned list is the same
            // instance that was passed in.
            transferObject.ProtectedObjectGuid = fileResponse.ProtectedObjectGuid;
        }

        var missingProtectedGuidObjects = transferFiles
            .Where(w => w.ProtectedObjectGuid is null)
            .ToList();
        if (missingProtectedGuidObjects.Any())
        {
            var paths = string.Join(", ", missingProtectedGuidObjects.Select(s => $"'{s.FileInfo.FullName}'"));
            throw new InvalidOperationException($"Missing ProtectedObjectGuids for files in paths {paths}");
        }

        return transferFiles;
    }

    public async Task<TransferObject> SendFileToServerAsync(TransferObject transferObject, CancellationToken cancellationToken)
    {
        // Links get an empty stream rather than any file bytes; other files are opened read-only
        // with FileShare.Read, so other processes can read but not write them during the upload.
        var sourceFile  = transferObject.FileInfo.IsLink()
            ? new MemoryStream()
            : File.Open(transferObject.FileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);

        // Disposes whichever stream was chosen once the upload finishes or fails.
        await using var _ = sourceFile;

        await _restClient.ProtectedObjectSendAsync(transferObject.TransferGuid, sourceFile, cancellationToken);
        return transferObject;
    }

    public Task SendTaskStateAsync(TaskStateType type, List<TaskStateErrorCodeDTO> errorCodes, CancellationToken cancellationToken)
        => _restClient.TaskSendStateAsync(type, errorCodes, cancellationToken);

    public IAsyncEnumerable<MetadataDTO> GetObjectsToRestoreAsync(CancellationToken cancellationToken) => _restClient.ProtectedObjectsMetadataGetAsync(cancellationToken);

    public async Task<RestoreObject> GetFileAsync(MetadataDTO metadata, CancellationToken cancellationToken)
    {
        // The content stream is handed to RestoreObject and is not disposed here.
        var sourceStream = await _restClient.ProtectedObjectsTransferGetAsync(metadata, cancellationToken);
        return new RestoreObject(metadata, sourceStream);
    }

    public async Task GetFileFinishBatchAsync(List<string> guids, CancellationToken cancellationToken) => await _restClient.ProtectedObjectsTransferFinishedAsync(guids, cancellationToken);

    public async Task SendBackupProgressAsync(BackupTaskProgressRequest request, CancellationToken cancellationToken) => await _restClient.TaskSendBackupProgressAsync(request, cancellationToken);

    public async Task SendRestoreProgressAsync(RestoreTaskProgressRequest request, CancellationToken cancellationToken) => await _restClient.TaskSendRestoreProgressAsync(request, cancellationToken);

    /// <summary>
    /// The REST client takes the cancellation token before the filter, the reverse of this method's
    /// order.
    /// </summary>
    public Task<List<ProtectedObjectDTO>> GetChildrenAsync(string protectedObjectGuid, FilterObjects? filteredObjects, CancellationToken cancellationToken)
        => _restClient.ProtectedObjectGetChildren(protectedObjectGuid, cancellationToken, filteredObjects);

    /// <summary>
    /// Creates the directory on the server and returns the GUID it assigned, with the write time
    /// sent as Unix milliseconds.
    /// </summary>
    public async Task<string> SendDirectoryAsync(string name, string parentGuid, string metadata, DateTime lastWriteTimeUtc, CancellationToken cancellationToken)
    {
        var dirRequest = new DirMetadataRequest
        {
            Name = name,
            Type = ObjectType.Dir,
            ParentGuid = parentGuid,
            Metadata = metadata,
            ModificationTime = lastWriteTimeUtc.ToUtcUnixTimeMilliseconds()
        };

        var result = await _restClient.ProtectedObjectDirSendAsync(dirRequest, cancellationToken);
        return result.PoGuid;
    }

    public async Task DeleteDirectoryAsync(string protectedObjectGuid, CancellationToken cancellationToken)
    {
        // The server deletes the directory as an asynchronous job: its status is read at once,
        // then re-read every 5 seconds, with a warning logged each round, until it reports
        // Finished.
        var asyncJobResponse = await _restClient.ProtectedObjectDeleteDirectoryAsync(protectedObjectGuid, cancellationToken);
        var status = await _restClient.AsyncJobStatusAsync(asyncJobResponse.AsyncJobGuid, cancellationToken);
        // Cancellation during the delay throws OperationCanceledException, while cancellation seen
        // at this check returns without error even though the job may still be running.
        while (!cancellationToken.IsCancellationRequested && !status!.Finished!.Value)
        {
            _taskContext.Logger.Warning(nameof(ServerService), nameof(DeleteDirectoryAsync), "Waiting for server to delete directory '{Directory}'", protectedObjectGuid);
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
            status = await _restClient.AsyncJobStatusAsync(asyncJobResponse.AsyncJobGuid, cancellationToken);
        }
    }

    /// <summary>
    /// Unlike directories, a file is deleted with a single call and no job to wait for.
    /// </summary>
    public async Task DeleteFileAsync(string protectedObjectGuid, CancellationToken cancellationToken) => await _restClient.ProtectedObjectDeleteFileAsync(protectedObjectGuid, cancellationToken);
}
