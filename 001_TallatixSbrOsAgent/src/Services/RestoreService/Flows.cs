/*
 * Builds the Akka.NET stages of a restore run, each turning one element type into the next.
 * Restore metadata is reported as totals and split into batches, filtered, fetched from the
 * server, written by a caller-supplied mapper, and finally confirmed. The async stages handle one
 * element at a time, so objects keep their order. RestoreFlow's mapper and ConfirmationFlow share
 * a dictionary of per-file counts. The mapper adds to these counts and ConfirmationFlow subtracts
 * from them, telling the server a file transfer is finished once its last batch has arrived and
 * nothing is pending.
 */
using System.Runtime.CompilerServices;
using Akka;
using Akka.Streams.Dsl;
using Akka.Streams.Supervision;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.Progress;
using Tallatix.Sbr.OsAgent.Providers.Progress.Models;
using Tallatix.Sbr.OsAgent.Services.Server;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsServer.Models;
using ObjectType = Tallatix.Sbr.OsServer.Models.ObjectType;
using ErrorCode = Tallatix.Sbr.OsAgent.Providers.ErrorHandler.ErrorCode;

namespace Tallatix.Sbr.OsAgent.Services.RestoreService;

internal class Flows
{
    /// <summary>
    /// Supplies BatchCount, the most results ConfirmationFlow groups together before confirming.
    /// </summary>
    private readonly IConfigurationProvider _configuration;
    private readonly IFilterRestore _filter;
    private readonly IServerService _serverService;
    private readonly IRestoreProgressProvider _progressProvider;
    private readonly ITaskProcessingContext _taskProcessingContext;

    public Flows(
        IConfigurationProvider configuration,
        IFilterRestore filter,
        IServerService serverService,
        IRestoreProgressProvider progressProvider,
        ITaskProcessingContext taskProcessingContext)
    {
        _configuration = configuration;
        _filter = filter;
        _serverService = serverService;
        _progressProvider = progressProvider;
        _taskProcessingContext = taskProcessingContext;
    }

    /// <summary>
    /// Reports totals once for every incoming restore metadata element, then emits each batch held
    /// in its Map.
    /// </summary>
    public Flow<RestoreMetadataDTO, BatchMetadataDTO, NotUsed> ReportTotalProgress() =>
        Flow.Create<RestoreMetadataDTO>()
            .Select(w =>
            {
                ReportTotalProgress(w);
                return w;
            })
            .SelectMany(s => s.Map);

    /// <summary>
    /// Expands each batch into the filter's results and drops the ones whose wrapped object is
    /// null, so later stages only see objects to restore.
    /// </summary>
    public Flow<BatchMetadataDTO, RestoreNullObject<MetadataDTO>, NotUsed> FilterFlow(RestoreTask restoreTask) =>
        Flow.Create<BatchMetadataDTO>()
            .SelectMany(s => _filter.Filter(restoreTask, s))
            .Where(w => !w.NullObject.IsNull);

    /// <summary>
    /// Directories need no content, so they skip the server and carry a null stream. A missing
    /// LastBatch counts as false.
    /// </summary>
    public Flow<RestoreNullObject<MetadataDTO>, RestoreObject, NotUsed> GetObjectFlow(string _, CancellationToken cancellationToken) =>
        Flow.Create<RestoreNullObject<MetadataDTO>>()
            .SelectAsync(
                parallelism: 1,
                async current =>
                {
                    if (current.NullObject.Value.Type == ObjectType.Directory)
                    {
                        return new RestoreObject(current.Guid, current.LastBatch.GetValueOrDefault(), current.NullObject.Value, null);
                    }
                    
                    return await _serverService.GetFileAsync(current.Guid, current.LastBatch.GetValueOrDefault(), current.NullObject.Value, cancellationToken);
                });

    /// <summary>
    /// Any exception from the mapper is stored in the task's error handler, logged with the
    /// object's path and name, and turned into a result carrying the exception and the original
    /// metadata, so one bad object does not stop the stream.
    /// </summary>
    public Flow<RestoreObject, ExceptionObject<RestoreMetadataObject>, NotUsed> RestoreFlow(Func<RestoreObject,Task<RestoreMetadataObject>> asyncMapper) =>
        Flow.Create<RestoreObject>()
            .SelectAsync(
                parallelism: 1,
                async current =>
                {
                    // This check sits outside the try, so a null guid is not caught below and
                    // propagates out of the stage.
                    ArgumentNullException.ThrowIfNull(current.ProtectedObject.Guid, nameof (current.ProtectedObject.Guid));
                    try
                    {
                        return new ExceptionObject<RestoreMetadataObject>(await asyncMapper(current), null);
                    } 
                    catch (Exception ex)
                    {
                        var errorCode = _taskProcessingContext.ErrorHandler.SetError(current.ProtectedObject.Guid, ex);
                        var filename = Path.Combine(current.ProtectedObject.Path, current.ProtectedObject.Name);

                        LogErrorForObject(ex, filename, errorCode);
                        return new ExceptionObject<RestoreMetadataObject>(
                            new RestoreMetadataObject(current.Guid, current.LastBatch, current.ProtectedObject), ex);
                    }
                });

    /// <summary>
    /// Collects up to BatchCount results, settles the pending counts of the file items among them,
    /// then emits the results one by one with their progress reported.
    /// </summary>
    public Flow<ExceptionObject<RestoreMetadataObject>, MetadataDTO, NotUsed> ConfirmationFlow(
        string _, IDictionary<string, ProcessingState> processingState, CancellationToken cancellationToken) =>
        Flow.Create<ExceptionObject<RestoreMetadataObject>>()
            .Grouped(_configuration.BatchCount)
            .SelectAsync(
                parallelism: 1,
                async current =>
                {
                    var list = current.ToList();
                    // Failed file results are included too, because the mapper counted them before
                    // it failed. Directories and other types are never counted, so they are left
                    // out.
                    var fileProtectedObjectList = list.Where(w => w.Value.Metadata.Type == ObjectType.File)
                        .Select(s => (Guid: s.Value.Guid, MetadataGuid: s.Value.Metadata.Guid, PovGuid: s.Value.Metadata.PovGuid, LastBatch: s.Value.LastBatch)).ToList();
                    
                    foreach (var fileProtectedObject in fileProtectedObjectList)
                    {
                        bool finished;
                        // The restore stage adds and counts entries on another thread, so both
                        // sides hold the dictionary's lock.
                        lock (processingState)
                        {
                            // The indexer needs an existing entry; the restore mapper creates it
                            // when it counts the item. Example: a file arrives in two items. If
                            // the first is decremented to 0 before the second arrives,
                            // LastBatchReceived is still false and the entry stays. The second
                            // item, flagged last, raises the count to 1 and sets the flag; its
                            // decrement reaches 0 and finishes the file.
                            var state = processingState[fileProtectedObject.Guid];
                            state.PendingItems--;
                            finished = state is { PendingItems: 0, LastBatchReceived: true };
                        }

                        if (finished)
                        {
                            // Called outside the lock, because a lock cannot be held across an
                            // await.
                            await _serverService.FinishFileTransferBatchAsync([(fileProtectedObject.MetadataGuid, fileProtectedObject.PovGuid)], cancellationToken);
                            // Removed only after the server call succeeds; if the call throws, the
                            // entry stays and the stage fails.
                            lock (processingState)
                                processingState.Remove(fileProtectedObject.Guid);
                        }
                    }

                    return list;
                })
            .SelectMany(list => list)
            .Select(s =>
            {
                // Each result adds exactly one unit to either the failed or the processed totals.
                if (s.IsFailed)
                {
                    ReportFailProgress(s.Value.Metadata);
                }
                else
                {
                    ReportSuccessProgress(s.Value.Metadata);
                }

                return s.Value.Metadata;
            });

    /// <summary>
    /// The calling member's name is filled in by the language and logged as the source.
    /// </summary>
    private void LogErrorForObject(Exception ex, string? filename, ErrorCode errorCode,
        [CallerMemberName] string? callerMemberName = null)
    {
        _taskProcessingContext.Logger.Error("Flows", callerMemberName, ex, "Failed for object: '{Filename}'", filename!);
    }

    private void ReportTotalProgress(RestoreMetadataDTO restoreMetadata)
    {
        // Counts missing from the server data are reported as zero.
        _progressProvider.ReportProgress(new RestoreProgressValue
        {
            TotalDirectories = restoreMetadata.DirectoriesCount.GetValueOrDefault(),
            TotalFiles = restoreMetadata.FilesCount.GetValueOrDefault()
        });
    }

    private void ReportFailProgress(MetadataDTO metadata)
    {
        if (metadata.Type == ObjectType.Directory)
        {
            _progressProvider.ReportProgress(new RestoreProgressValue {FailedDirectories = 1});
        }
        else
        {
            _progressProvider.ReportProgress(new RestoreProgressValue { FailedFiles = 1 });
        }
    }

    private void ReportSuccessProgress(MetadataDTO metadata)
    {
        if (metadata.Type == ObjectType.Directory)
        {
            _progressProvider.ReportProgress(new RestoreProgressValue { ProcessedDirectories = 1 });
        }
        else
        {
            // A missing file size adds zero to the processed size.
            _progressProvider.ReportProgress(new RestoreProgressValue
                { ProcessedFiles = 1, ProcessedSize = metadata.FileSize.GetValueOrDefault() });
        }
    }
}
