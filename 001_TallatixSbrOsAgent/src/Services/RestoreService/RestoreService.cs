/*
 * Runs a restore task as one Akka stream, from the server's list of objects through filtering and
 * download to writing on disk and confirmation. The task returned completes when the stream ends.
 * Each call creates its own dictionary of per-file counts, which the restore step increments and
 * the confirmation stage in Flows decrements. Objects are restored as links, directories or files.
 * Filesystem attributes are applied only when the stored metadata names the same filesystem type
 * as the current provider, and a failure to apply them is only logged at debug level.
 */
using System.Collections;
using Akka;
using Akka.Actor;
using Akka.Streams;
using Akka.Streams.Dsl;
using Microsoft.Extensions.Configuration;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models.FilesystemAttributes;
using Tallatix.Sbr.OsAgent.Providers.Progress;
using Tallatix.Sbr.OsAgent.Providers.Progress.Models;
using Tallatix.Sbr.OsAgent.Services.Server;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.RestoreService;

internal class RestoreService : IRestoreService
{
    private readonly IServerService _serverService;
    private readonly ActorSystem _actor;
    private readonly Flows _flows;
    private readonly ITaskProcessingContext _taskContext;
    private readonly IFilesystemProvider _filesystemProvider;

    public RestoreService(
        ITaskProcessingContext taskContext,
        IServerService serverService,
        ActorSystem actor,
        Flows flows,
        IFilesystemProvider filesystemProvider)
    {
        _taskContext = taskContext;
        _serverService = serverService;
        _actor = actor;
        _flows = flows;
        _filesystemProvider = filesystemProvider;
    }

    public TaskStateType DefaultTaskStateType => TaskStateType.Running;

    public async Task RestoreAsync(RestoreTask restoreTask, CancellationToken cancellationToken)
    {
        // Created per call, so counts from one restore never mix with another.
        var processingState = new Dictionary<string, ProcessingState>();
        // Results are discarded by Sink.Ignore. Awaiting RunWith waits until the stream completes
        // and rethrows if it fails.
        await Source.From(() => _serverService.GetObjectsToRestoreAsync(cancellationToken))
            .Via(_flows.ReportTotalProgress())
            .Via(_flows.FilterFlow(restoreTask))
            .Via(_flows.GetObjectFlow(_taskContext.TaskGuid, cancellationToken))
            .Via(_flows.RestoreFlow(current => RestoreObjectAsync(restoreTask, current, processingState, cancellationToken)))
            .Via(_flows.ConfirmationFlow(_taskContext.TaskGuid, processingState, cancellationToken))
            .RunWith(Sink.Ignore<MetadataDTO>(), _actor.Materializer());
    }

    /// <summary>
    /// Counts the item before anything can throw, so a failed item is still matched by the
    /// decrement in the confirmation stage. Links are checked first, then directories, then files.
    /// </summary>
    private async Task<RestoreMetadataObject> RestoreObjectAsync(RestoreTask restoreTask, RestoreObject restoreObject, IDictionary<string, ProcessingState> processingState, CancellationToken cancellationToken)
    {
        CountPendingItems(restoreObject, processingState);
        
        // Link detection needs the stored attributes; without them the object falls through to the
        // directory or file path.
        if (!string.IsNullOrEmpty(restoreObject.ProtectedObject.Metadata))
        {
            var attributes = JsonHelper.ToFilesystemAttributes(restoreObject.ProtectedObject.Metadata);
            // The property pattern also rejects a null result from parsing.
            if (attributes is { IsLink: true })
            {
                _filesystemProvider.RestoreLink(restoreObject.ProtectedObject);
                // A link has no content to write, but its download is still open.
                if (restoreObject.Stream is not null)
                    await restoreObject.Stream.DisposeAsync();

                return new RestoreMetadataObject(restoreObject.Guid, restoreObject.LastBatch,
                    restoreObject.ProtectedObject);
            }
        }
        
        if (restoreObject.ProtectedObject.Type == ObjectType.Directory)
        {
            return RestoreDirectory(restoreTask, restoreObject.Guid, restoreObject.LastBatch, restoreObject.ProtectedObject);
        }
        
        // The stream is handed over to RestoreFileAsync, which disposes it on every path.
        return await RestoreFileAsync(restoreTask, restoreObject.Guid, restoreObject.LastBatch, restoreObject.ProtectedObject, restoreObject.Stream, cancellationToken);
    }

    /// <summary>
    /// Only file items are counted, matching the file-only filter in the confirmation stage.
    /// Example: two items for one guid, the second flagged last, give PendingItems 2 and
    /// LastBatchReceived true.
    /// </summary>
    private static void CountPendingItems(RestoreObject restoreObject,
        IDictionary<string, ProcessingState> processingState)
    {
        if (restoreObject.ProtectedObject.Type != ObjectType.File)
        {
            return;
        }

        // The confirmation stage reads and removes entries on another thread (see Flows).
        lock (processingState)
        {
            if (!processingState.TryGetValue(restoreObject.Guid, out var state))
            {
                state = new ProcessingState();
                processingState[restoreObject.Guid] = state;
            }

            state.PendingItems++;

            if (restoreObject.LastBatch)
            {
                state.LastBatchReceived = true;
            }
        }
    }

    /// <summary>
    /// Creates the directory, including any missing parents, and applies attributes when the
    /// filesystems match. An attribute failure does not fail the object.
    /// </summary>
    private RestoreMetadataObject RestoreDirectory(RestoreTask _, string guid, bool lastBatch, MetadataDTO protectedObject)
    {
        // These checks run before anything touches the disk; their exceptions reach RestoreFlow
        // and mark the object failed.
        ArgumentNullException.ThrowIfNull(protectedObject.Path, nameof(protectedObject.Path));
        ArgumentNullException.ThrowIfNull(protectedObject.Name, nameof(protectedObject.Name));
        
        var directory = Path.Combine(protectedObject.Path!, protectedObject.Name!);
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Returns early without attributes when metadata is missing or comes from another
        // filesystem type.
        if (!IsTheSameFilesystems(protectedObject))
        {
            return new RestoreMetadataObject(guid, lastBatch, protectedObject);
        }
        
        try
        {
            _filesystemProvider.SetFilesystemAttributes(protectedObject);
        }
        catch (Exception ex)
        {
            _taskContext.Logger.Debug("RestoreService", "RestoreDirectory", ex, "Can't set attributes to directory '{Directory}'", directory);
        }

        return new RestoreMetadataObject(guid, lastBatch, protectedObject);
    }

    /// <summary>
    /// Writes the downloaded content to Path/Name, creating a missing parent directory with a
    /// warning, then applies attributes. The finally block disposes the stream whether the write
    /// succeeds, throws or returns early.
    /// </summary>
    private async Task<RestoreMetadataObject> RestoreFileAsync(RestoreTask _, string guid, bool lastBatch, MetadataDTO protectedObject, Stream stream, CancellationToken cancellationToken)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(protectedObject.Path, nameof(protectedObject.Path));
            ArgumentNullException.ThrowIfNull(protectedObject.Name, nameof(protectedObject.Name));
            
            if (!Directory.Exists(protectedObject.Path))
            {
                _taskContext.Logger.Warning("RestoreService", "RestoreFileAsync", "Directory not exists '{Directory}'", protectedObject.Path!);
                Directory.CreateDirectory(protectedObject.Path!);
            }

            var filePath = Path.Combine(protectedObject.Path!, protectedObject.Name!);
            // FileMode.Create truncates an existing file, so a restore overwrites it.
            await using var file = File.Open(filePath, FileMode.Create, FileAccess.Write);
            await stream.CopyToAsync(file, cancellationToken);
            // Written out before the attributes, so the last write does not move the restored
            // modification time.
            await file.FlushAsync(cancellationToken);

            if (!IsTheSameFilesystems(protectedObject))
            {
                return new RestoreMetadataObject(guid, lastBatch, protectedObject);
            }
            
            try
            {
                _filesystemProvider.SetFilesystemAttributes(protectedObject);
            }
            catch (Exception ex)
            {
                _taskContext.Logger.Debug("RestoreService", "RestoreFileAsync", ex, "Can't set attributes to file '{File}'", filePath);
            }
        }
        finally
        {
            await stream.DisposeAsync();
        }

        return new RestoreMetadataObject(guid, lastBatch, protectedObject);
    }
    
    /// <summary>
    /// Null metadata counts as a mismatch. An unrecognised provider type throws
    /// NotSupportedException; the directory path does not catch it, and the file path only disposes
    /// the stream first, so in both cases the object is marked failed.
    /// </summary>
    private bool IsTheSameFilesystems(MetadataDTO protectedObject)
    {
        if (protectedObject.Metadata is null)
        {
            return false;
        }
        
        var restoredFilesystemType = JsonHelper.GetFilesystemType(protectedObject.Metadata);
        var currentType = _filesystemProvider switch
        {
            LinuxFilesystemProvider => FilesystemAttributeType.Linux,
            WindowsFilesystemProvider => FilesystemAttributeType.Windows,
            MacFilesystemProvider => FilesystemAttributeType.Mac,
            _ => throw new NotSupportedException()
        };

        return restoredFilesystemType == currentType;
    }
}
