/*
 * Wraps the REST client for all agent-to-server traffic: batched file and directory metadata, file
 * uploads, restore downloads, deletes, progress and task state, and the metadata database
 * download. Metadata sends and uploads go through HandleServerAvailabilityAsync. It records when
 * an unbroken run of socket or timeout failures began and turns them into
 * ServerUnavailableException once that run lasts longer than the configured server timeout.
 * Directory deletion and metadata database preparation start server-side async jobs, which
 * WaitAsyncJobToFinishAsync polls until they finish before the caller goes on. The one piece of
 * shared mutable state is the failure start time, read and written only under a lock on the
 * instance.
 */
using System.Runtime.CompilerServices;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Infrastructure.Streams;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;
using Tallatix.Sbr.OsAgent.Services.RestClientService;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.Server;

internal class ServerService : IServerService
{
    private readonly IRestClient _restClient;
    private readonly ITaskProcessingContext _taskContext;
    private readonly IFilesystemProvider _filesystemProvider;
    private readonly TimeSpan _serverTimeout;
    /// <summary>
    /// Start of the current run of consecutive socket or timeout failures in guarded calls. It is
    /// null when no failure is pending and is reset by any guarded call that succeeds.
    /// </summary>
    private DateTime? _lastSocketExceptionTime;

    public ServerService(IRestClient restClient, ITaskProcessingContext taskContext,
        IConfigurationProvider configuration, IFilesystemProvider filesystemProvider)
    {
        _restClient = restClient;
        _taskContext = taskContext;
        _filesystemProvider = filesystemProvider;
        // Read once here; a TimeSpan is a value, so later configuration changes do not reach this
        // instance.
        _serverTimeout = configuration.ServerTimeout;
    }

    public async Task<List<TransferObject>> SendMetadataBatchToServerAsync(List<TransferObject> transferFiles,
        CancellationToken cancellationToken)
    {
        // One request per transfer object, with the modification time as UTC Unix milliseconds.
        // Links report size 0, which matches the empty stream SendFileToServerAsync uploads for
        // them.
        var metadataRequestList = transferFiles.Select(s =>
        {
            var backupAttributes = s.Attributes?.GetMetadata();
            return new FileMetadataRequest
            {
                TransferGuid = s.TransferGuid,
                Name = s.FileInfo.Name,
                Type = ObjectType.FILE,
                ParentGuid = s.ParentGuid,
                ModificationTime = s.FileInfo.LastWriteTimeUtc.ToUtcUnixTimeMilliseconds(),
                Size = s.FileInfo.IsLink() ? 0 : s.FileInfo.Length,
                Metadata = backupAttributes,
                Checksum = s.Checksum
            };
        }).ToList();

        foreach (var fileResponse in await HandleServerAvailabilityAsync(() =>
                     _restClient.ProtectedObjectMetadataBatchSendAsync(metadataRequestList, cancellationToken)))
        {
            // SingleOrDefault also throws if two transfer objects share a TransferGuid; a guid the
            // batch does not contain throws just below.
            var transferObject = transferFiles.SingleOrDefault(w => w.TransferGuid == fileResponse.TransferGuid);
            if (transferObject == null)
                throw new InvalidOperationException(
                    $"Can't find transfer file with TransferGuid '{fileResponse.TransferGuid}'");

            // Results are written into the caller's objects in place, and the same list is
            // returned.
            transferObject.ProtectedObjectGuid = fileResponse.ProtectedObjectGuid;
            transferObject.TransferNeeded = fileResponse.TransferNeeded;
            transferObject.Error = fileResponse.Error;
        }

        // After merging, each file needs either a ProtectedObjectGuid or an Error. A file missing
        // from the response keeps its earlier values, and if both are null the whole batch fails.
        var errorFiles = transferFiles.Where(w => w.ProtectedObjectGuid == null && w.Error == null).ToList();
        if (errorFiles.Any())
        {
            var paths = string.Join(", ", errorFiles.Select(s => $"'{s.FileInfo.FullName}'"));
            throw new InvalidOperationException($"Missing ProtectedObjectGuids and error for files in paths {paths}");
        }

        return transferFiles;
    }

    public async Task SendFileToServerAsync(TransferObject transferObject, CancellationToken cancellationToken)
    {
        // Links upload an empty stream rather than their target's content; the stream is disposed
        // when the upload call completes or throws.
        await using Stream sourceFile = !transferObject.FileInfo.IsLink()
            ? new WatchableFileStream(_filesystemProvider, transferObject.FileInfo)
            : new MemoryStream();
        await HandleServerAvailabilityAsync(() =>
            _restClient.ProtectedObjectSendAsync(transferObject.TransferGuid, sourceFile, cancellationToken));
    }

    /// <summary>
    /// This and the other plain pass-through calls skip HandleServerAvailabilityAsync, so their
    /// failures neither start nor reset the unavailability timer.
    /// </summary>
    public Task SendCancelAsync(string transferGuid, CancellationToken cancellationToken)
    {
        return _restClient.ProtectedObjectCancelSendAsync(transferGuid, cancellationToken);
    }

    public Task SendTaskStateAsync(TaskStateType type, List<TaskStateErrorCodeDTO>? errorCodes,
        DateTimeOffset? timeStamp, CancellationToken cancellationToken)
    {
        return _restClient.TaskSendStateAsync(type, errorCodes, timeStamp, cancellationToken);
    }

    public IAsyncEnumerable<RestoreMetadataDTO> GetObjectsToRestoreAsync(CancellationToken cancellationToken)
    {
        return _restClient.ProtectedObjectsMetadataGetAsync(cancellationToken);
    }

    public Task<ProtectedObjectDTO?> GetObjectAsync(string guid, CancellationToken cancellationToken)
    {
        return _restClient.ProtectedObjectsGetAsync(guid, cancellationToken);
    }

    public async Task<RestoreObject> GetFileAsync(string guid, bool lastBatch, MetadataDTO metadata,
        CancellationToken cancellationToken)
    {
        // The response stream is not disposed here; it travels inside the returned RestoreObject.
        var stream = await _restClient.ProtectedObjectsTransferGetAsync(metadata, cancellationToken);
        return new RestoreObject(guid, lastBatch, metadata, stream);
    }

    public async Task FinishFileTransferBatchAsync(List<(string PoGuid, string PovGuid)> guids,
        CancellationToken cancellationToken)
    {
        await _restClient.ProtectedObjectsTransferFinishedAsync(guids, cancellationToken);
    }

    public async Task SendBackupProgressAsync(BackupTaskProgressRequest request,
        CancellationToken cancellationToken)
    {
        await _restClient.TaskSendBackupProgressAsync(request, cancellationToken);
    }

    public async Task SendRestoreProgressAsync(RestoreTaskProgressRequest request,
        CancellationToken cancellationToken)
    {
        await _restClient.TaskSendRestoreProgressAsync(request, cancellationToken);
    }

    public Task<List<ProtectedObjectDTO>?> GetChildrenAsync(string protectedObjectGuid,
        FilterObjects? filteredObjects, CancellationToken cancellationToken)
    {
        return _restClient.ProtectedObjectGetChildren(protectedObjectGuid, cancellationToken, filteredObjects);
    }

    public async Task<List<(string Path, string? ParentGuid, string
        ProtectedObjectGuid, MetadataError? Error)>> SendDirectoriesAsync(
        List<(string DirName, string? ParentGuid, string? Attributes, DateTime LastModificationTimeUtc)> items,
        CancellationToken cancellationToken)
    {
        var request = items.Select(s => new DirMetadataRequest
        {
            Name = s.DirName,
            Type = ObjectType.DIRECTORY,
            ParentGuid = s.ParentGuid,
            Metadata = s.Attributes,
            ModificationTime = s.LastModificationTimeUtc.ToUtcUnixTimeMilliseconds(),
        }).ToList();

        var response = await HandleServerAvailabilityAsync(() =>
            _restClient.ProtectedObjectDirSendAsync(request, cancellationToken));

        return response.Select(s =>
        {
            // Every entry needs a Name, and an entry with a null or empty PoGuid must carry an
            // Error, otherwise the call throws. With an Error present the returned guid can be
            // null or empty, and the first tuple element holds the server's Name.
            ArgumentNullException.ThrowIfNull(s.Name);

            if (string.IsNullOrEmpty(s.PoGuid))
            {
                if (!s.Error.HasValue)
                    throw new InvalidOperationException("Missing PoGuid and Error is not provided");
            }

            return (s.Name, s.ParentGuid, s.PoGuid, s.Error);
        }).ToList();
    }

    public async Task DeleteDirectoryAsync(string protectedObjectGuid, CancellationToken cancellationToken)
    {
        // Directory deletion runs as a server-side job, so this waits for it to finish; file
        // deletion below is a single call.
        var asyncJobResponse =
            await _restClient.ProtectedObjectDeleteDirectoryAsync(protectedObjectGuid, cancellationToken);
        await WaitAsyncJobToFinishAsync(asyncJobResponse, cancellationToken);
    }

    public async Task DeleteFileAsync(string protectedObjectGuid, CancellationToken cancellationToken)
    {
        await _restClient.ProtectedObjectDeleteFileAsync(protectedObjectGuid, cancellationToken);
    }

    public async Task GetMetadataDatabaseFromServerAsync(string recoveryFilename, CancellationToken cancellationToken)
    {
        // The database must be prepared on the server before it can be downloaded. A failure while
        // preparing or waiting happens outside the try, so the release call is skipped in that
        // case.
        var asyncJobResponse = await _restClient.MetadataDatabasePrepareAsync(cancellationToken);
        await WaitAsyncJobToFinishAsync(asyncJobResponse, cancellationToken);
        try
        {
            await using var inputStream = await _restClient.MetadataDatabaseDownloadAsync(cancellationToken);
            // FileMode.Create overwrites any existing file at recoveryFilename.
            await using var outputStream = new FileStream(recoveryFilename, FileMode.Create);
            await inputStream.CopyToAsync(outputStream, cancellationToken);
        }
        finally
        {
            // Release runs even when the download or the copy fails.
            await _restClient.MetadataDatabaseReleaseAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Handle <see cref="IServerService"/> exceptions
    /// </summary>
    /// <exception cref="ServerUnavailableException"></exception>
    private async Task<T> HandleServerAvailabilityAsync<T>(Func<Task<T>> asyncMapper)
    {
        try
        {
            var result = await asyncMapper.Invoke();
            lock (this)
            {
                // Any success ends the failure run, so the next failure starts a fresh timeout
                // window.
                _lastSocketExceptionTime = null;
            }

            return result;
        }
        catch (Exception e) when (e.IsSocketException() || e is ServerTimeoutException)
        {
            lock (this)
            {
                // The first failure stamps the time and later ones keep it. With a 5-minute
                // timeout and failures at 10:00, 10:03 and 10:06, the first two rethrow the
                // original exception and the third throws ServerUnavailableException. The stamp is
                // not cleared, so every further failure throws it too until a call succeeds.
                _lastSocketExceptionTime ??= DateTime.Now;
                if (DateTime.Now - _lastSocketExceptionTime > _serverTimeout)
                    throw new ServerUnavailableException();
            }

            // Plain throw rethrows the original socket or timeout exception with its stack trace
            // intact.
            throw;
        }
    }

    /// <summary>
    /// Handle <see cref="IServerService"/> exceptions
    /// </summary>
    private async Task HandleServerAvailabilityAsync(Func<Task> asyncMapper)
    {
        // Adapts calls with no result to the generic overload by returning a dummy true.
        await HandleServerAvailabilityAsync(async () =>
        {
            await asyncMapper.Invoke();
            return true;
        });
    }

    private async Task WaitAsyncJobToFinishAsync(AsyncJobGuidResponse asyncJobResponse,
        CancellationToken cancellationToken, [CallerMemberName] string methodName = null!)
    {
        // A missing job guid or Finished flag throws rather than guessing the job's state.
        if (asyncJobResponse.AsyncJobGuid is null)
            throw new InvalidOperationException("Missing 'AsyncJobGuid'");

        var response = await _restClient.AsyncJobStatusAsync(asyncJobResponse.AsyncJobGuid, cancellationToken);

        if (response.Finished == null)
            throw new InvalidOperationException("Missing 'Finished'");

        // Polls every 5 seconds. A cancel during the delay throws OperationCanceledException, and
        // so does a cancel seen at the loop check, so an unfinished job never counts as done.
        while (!cancellationToken.IsCancellationRequested && !response.Finished.Value)
        {
            _taskContext.Logger.Warning(nameof(ServerService), methodName,
                "Waiting for server async task to finish");
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);

            // Polling has no upper bound; only a finished job or cancellation ends the loop.
            response = await _restClient.AsyncJobStatusAsync(asyncJobResponse.AsyncJobGuid, cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // A null Success of a finished job counts as success.
        if (!(response.Success ?? true))
            throw new InvalidOperationException($"Server async task fail with error: '{response.Error}'");
    }
}
