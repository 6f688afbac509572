/*
 * Builds the Akka.Streams stages of a backup run. Objects are filtered and queued in a feedback
 * channel, read back by GetObjectsToSendAsync, then pass through parent-directory processing,
 * checksum calculation, metadata upload, file upload and database confirmation. All stages share
 * that channel and an in-flight counter: AddToSendChannelFlow raises the counter once per queued
 * object, and stages lower it where an object finishes, whether it is sent, deduplicated, a
 * directory or failed. A file that changes during checksum or upload is reloaded and written back
 * to the channel's feedback side with its count kept, and dropped from the current stream. After
 * SetFilesystemScanned, the first TrySetNoMoreFiles call that finds an empty channel and a zero
 * counter closes the channel, which ends the read loop.
 */
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Akka;
using Akka.Streams.Dsl;
using Serilog;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Infrastructure;
using Tallatix.Sbr.OsAgent.Infrastructure.Exceptions;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Models;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.ErrorHandler;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider.Models;
using Tallatix.Sbr.OsAgent.Providers.Progress;
using Tallatix.Sbr.OsAgent.Providers.Progress.Models;
using Tallatix.Sbr.OsAgent.Services.BackupService.Processors;
using Tallatix.Sbr.OsAgent.Services.Server;
using MetadataError = Tallatix.Sbr.OsServer.Models.MetadataError;

namespace Tallatix.Sbr.OsAgent.Services.BackupService;

internal class Flows
{
    /// <summary>
    /// Created with QueueSize. It is not readonly because Reset swaps in a new channel. Normal
    /// writes come from AddToSendChannelFlow and feedback writes from
    /// HandleFileChangedExceptionAsync.
    /// </summary>
    private FeedbackChannel<FilteredObject> _filesToSendChannel = new(QueueSize);
    /// <summary>
    /// Set by SetFilesystemScanned. Without it, an empty channel and a zero counter between two
    /// scanned objects would close the channel too early.
    /// </summary>
    private bool _isFilesystemScanned;
    /// <summary>
    /// Counts objects that were queued but have not finished. It changes through Interlocked
    /// because SendFileFlow handles several objects at once. Example: queuing three files gives 3,
    /// and one deduplicated file plus two sent files bring it back to 0.
    /// </summary>
    private int _sendingFilesCount;

    public Flows(IFilterBackup filterBackup,
        IConfigurationProvider configuration,
        IServerService serverService,
        ITaskProcessingContext taskContext,
        IBackupProgressProvider progressProvider,
        IMissingParentProcessor missingParentProcessor,
        IFilesystemProvider filesystemProvider,
        IUniqueFileProcessor uniqueFileProcessor)
    {
        _filterBackup = filterBackup;
        _configuration = configuration;
        _serverService = serverService;
        _taskContext = taskContext;
        _progressProvider = progressProvider;
        _missingParentProcessor = missingParentProcessor;
        _filesystemProvider = filesystemProvider;
        _uniqueFileProcessor = uniqueFileProcessor;
        // Lets the progress provider add the channel and counter figures from NoMoreFilesDebugData
        // to its debug output.
        _progressProvider.DebugLogFunc = LogDebugInformationWithProgress;
    }

    private const int QueueSize = 1000;
    private readonly IConfigurationProvider _configuration;
    private readonly ITaskProcessingContext _taskContext;
    private readonly IFilterBackup _filterBackup;
    private readonly IServerService _serverService;
    private readonly IBackupProgressProvider _progressProvider;
    private readonly IMissingParentProcessor _missingParentProcessor;
    private readonly IFilesystemProvider _filesystemProvider;
    private readonly IUniqueFileProcessor _uniqueFileProcessor;

    public Flow<(FileSystemInfoFascade, List<RulePair>), FilteredObject, NotUsed> FilterFlow(
        List<RulePair> excludes,
        CancellationToken cancellationToken)
    {
        // Each input pairs an object with its own include rules, while the one exclude list
        // applies to every object. When filtering throws, the failure callback only logs the
        // object's name.
        return Flow
            .Create<(FileSystemInfoFascade Current, List<RulePair> Include)>()
            .WithoutFailedAsync(
                1,
                _taskContext.Logger,
                async current => await _filterBackup.FilterAsync(current.Include, excludes, current.Current,
                    cancellationToken),
                (ex, current) =>
                {
                    _taskContext.Logger.Error(nameof(Flows), nameof(FilterFlow), ex, "Can't process object '{Filename}'",
                        current.Current.FullName);
                })
            .Where(w =>
            {
                // Only new or changed objects (Add, Update) continue. Any other file dropped here has its
                // processing mark released, since it will never reach ConfirmBackupFlow, which
                // releases it otherwise.
                if (w.BackupAction is BackupAction.Add or BackupAction.Update)
                {
                    return true;
                }

                // Only a file with FileInfo set has its processing mark released. A directory is
                // dropped without any call.
                if (w.FileSystemInfo is { IsFile: true, FileInfo: not null })
                {
                    _uniqueFileProcessor.UnmarkProcessingFile(w.FileSystemInfo.FileInfo.FullName);
                }

                return false;
            })
            .Select(s =>
            {
                // Totals count only objects that will be backed up, so skipped files do not
                // inflate the expected file count or size.
                ReportTotalProgress(s);
                return s;
            });
    }

    public Flow<FilteredObject, FilteredObject, NotUsed> AddToSendChannelFlow(CancellationToken cancellationToken)
    {
        // The counter rises only after WriteAsync completes, so an object whose write throws is
        // never counted.
        return Flow
            .Create<FilteredObject>()
            .SelectAndCatchShutdownAsync(
                1,
                async current =>
                {
                    await _filesToSendChannel.WriteAsync(current, cancellationToken);
                    Interlocked.Increment(ref _sendingFilesCount);

                    return current;
                });
    }

    public async IAsyncEnumerable<FilteredObject> GetObjectsToSendAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // C# forbids yield return inside a try block that has a catch clause, so the object is
        // read into a local and yielded after the try.
        while (!cancellationToken.IsCancellationRequested)
        {
            FilteredObject filteredObject;
            try
            {
                // A closed channel ends the sequence quietly, whether it shows up as false here or
                // as ChannelClosedException from ReadAsync. Cancellation also ends it quietly
                // rather than throwing to the consumer.
                if (!await _filesToSendChannel.WaitToReadAsync(cancellationToken))
                {
                    yield break;
                }

                filteredObject = await _filesToSendChannel.ReadAsync(cancellationToken);
            }
            catch (ChannelClosedException)
            {
                yield break;
            }
            catch (OperationCanceledException)
            {
                yield break;
            }

            yield return filteredObject;
        }
    }

    public Flow<FilteredObject, TransferObject, NotUsed> ProcessParentDirectoriesFlow(
        Action<ErrorCode, Exception> interrupt,
        Func<IEnumerable<FilteredObject>, Task<List<NullObject<TransferObject, FilteredObject>>>> asyncMapper)
    {
        // GroupedWithin emits a batch once BatchCount objects arrive or WaitingTimeSpan passes.
        // Example: with BatchCount 100, 250 quickly arriving objects become batches of 100, 100
        // and 50.
        return Flow
            .Create<FilteredObject>()
            .GroupedWithin(_configuration.BatchCount, _configuration.WaitingTimeSpan)
            .WithoutFailedAsync(
                1,
                _taskContext.Logger,
                async current =>
                {
                    var mapped = await asyncMapper(current);
                    // Each object the mapper returns with an exception is counted as failed and
                    // recorded in the error handler. The null checks throw if such an entry lacks
                    // its original object or its FileSystemInfo.
                    foreach (var failedObject in mapped.Where(w => w.Exception is not null))
                    {
                        ArgumentNullException.ThrowIfNull(failedObject.Exception, nameof(failedObject.Exception));

                        ArgumentNullException.ThrowIfNull(failedObject.OriginalValue,
                            nameof(failedObject.OriginalValue));
                        ArgumentNullException.ThrowIfNull(failedObject.OriginalValue.FileSystemInfo,
                            nameof(failedObject.OriginalValue.FileSystemInfo));
                        ReportFailProgress(failedObject.OriginalValue);

                        var errorCode =
                            _taskContext.ErrorHandler.SetError(failedObject.OriginalValue.FileSystemInfo.FullName,
                                failedObject.Exception);
                        LogErrorForObject(failedObject.Exception, failedObject.OriginalValue.FileSystemInfo.FullName,
                            errorCode);
                    }

                    // An empty result ends here: it leaves the in-flight count and is reported as
                    // a processed directory.
                    foreach (var directory in mapped.Where(w => w.IsNull))
                    {
                        Interlocked.Decrement(ref _sendingFilesCount);
                        _progressProvider.ReportProgress(new BackupProgressValue { ProcessedDirectories = 1 });
                    }

                    // Checked after every batch, because this batch may have taken the counter to
                    // zero.
                    TrySetNoMoreFiles();

                    return mapped;
                },
                (ex, currents) =>
                {
                    // When the whole batch fails, each object is failed, removed from the count
                    // and passed to interrupt with its own error code.
                    foreach (var current in currents)
                    {
                        ArgumentNullException.ThrowIfNull(current.FileSystemInfo, nameof(current.FileSystemInfo));
                        ReportFailProgress(current);
                        var errorCode = _taskContext.ErrorHandler.SetError(current.FileSystemInfo.FullName, ex);
                        LogErrorForObject(ex, current.FileSystemInfo.FullName, errorCode);
                        Interlocked.Decrement(ref _sendingFilesCount);
                        interrupt(errorCode, ex);
                    }

                    TrySetNoMoreFiles();
                })
            .SelectMany(a => a)
            .Where(w => !w.IsNull)
            .Select(s => s.Value);
    }

    public Flow<TransferObject, TransferObject, NotUsed> CalculateFileChecksumFlow(
        Func<TransferObject, Task> asyncMapper, CancellationToken cancellationToken)
    {
        return Flow
            .Create<TransferObject>()
            .WithoutFailedAsync(
                1,
                _taskContext.Logger,
                async current =>
                {
                    // A successful checksum clears ShouldRetry, which is still true on a copy
                    // reloaded after an earlier change.
                    try
                    {
                        await asyncMapper(current);
                        current.ShouldRetry = false;
                    }
                    catch (FileChangedException e)
                    {
                        // This either requeues a reloaded copy and leaves ShouldRetry true, or
                        // throws after the last retry, which sends the object to the failure
                        // callback below.
                        await HandleFileChangedExceptionAsync(current, e, cancellationToken);
                    }

                    return current;
                },
                (currentException, current) =>
                {
                    var errorCode = _taskContext.ErrorHandler.SetError(current.FileInfo.FullName, currentException);
                    ReportFailProgress(current);
                    LogErrorForObject(currentException, current.FileInfo.FullName, errorCode);
                    Interlocked.Decrement(ref _sendingFilesCount);
                    TrySetNoMoreFiles();
                })
            .Where(w => !w.ShouldRetry);
    }

    public Flow<TransferObject, TransferObject, NotUsed> SendMetadataFlow(Action<ErrorCode, Exception> interrupt,
        CancellationToken cancellationToken)
    {
        return Flow
            .Create<TransferObject>()
            .GroupedWithin(_configuration.BatchCount, _configuration.WaitingTimeSpan)
            .WithoutFailedAsync(
                1,
                _taskContext.Logger,
                async current =>
                {
                    var mapped = await _serverService.SendMetadataBatchToServerAsync(
                            current.ToList(),
                            cancellationToken);

                    foreach (var generalResponse in mapped)
                    {
                        // A directory finishes at this stage whatever the outcome, so it leaves
                        // the count before the error check.
                        if (generalResponse.FileInfo.IsDirectory)
                        {
                            Interlocked.Decrement(ref _sendingFilesCount);
                            _progressProvider.ReportProgress(new BackupProgressValue { ProcessedDirectories = 1 });
                        }

                        if (generalResponse.Error == null)
                        {
                            continue;
                        }

                        _taskContext.Logger.Error(
                            nameof(Flows), nameof(SendMetadataFlow),
                            "Fail send object metadata for '{File}', Error: '{Error}'",
                            generalResponse.FileInfo.FullName, generalResponse.Error);
                        // Only a ParentNotFound error records the parent's id with the missing
                        // parent processor. Every error is recorded for the object as
                        // ServerParentNotFound below.
                        if (generalResponse.Error == MetadataError.ParentNotFound)
                        {
                            _missingParentProcessor.SetMissingDirectory(generalResponse.ParentGuid);
                        }

                        _taskContext.ErrorHandler.SetError(generalResponse.FileInfo.FullName,
                            ErrorCode.ServerParentNotFound);
                        ReportFailProgress(generalResponse);
                        // A directory already left the in-flight count above.
                        if (!generalResponse.FileInfo.IsDirectory)
                        {
                            Interlocked.Decrement(ref _sendingFilesCount);
                        }
                    }

                    TrySetNoMoreFiles();

                    return mapped;
                },
                (ex, current) =>
                {
                    foreach (var transferObject in current)
                    {
                        ReportFailProgress(transferObject);
                        var errorCode = _taskContext.ErrorHandler.SetError(transferObject.FileInfo.FullName, ex);
                        LogErrorForObject(ex, transferObject.FileInfo.FullName, errorCode);
                        Interlocked.Decrement(ref _sendingFilesCount);
                        interrupt(errorCode, ex);
                    }

                    TrySetNoMoreFiles();
                })
            .SelectMany(a => a)
            .Where(w =>
            {
                // Directories stop here. Files with a metadata error also stop and release their
                // processing mark. Files without an error go on to SendFileFlow and stay counted.
                if (w.FileInfo.IsDirectory)
                {
                    return false;
                }

                if (w.Error == null)
                {
                    return true;
                }

                _uniqueFileProcessor.UnmarkProcessingFile(w.FileInfo.FullName);
                return false;
            });
    }

    public Flow<TransferObject, TransferObject, NotUsed> SendFileFlow(Action<ErrorCode, Exception> interrupt,
        CancellationToken cancellationToken)
    {
        // Unlike the other stages, this one runs ConcurrentTaskCount objects at once, so counter
        // changes can overlap.
        return Flow
            .Create<TransferObject>()
            .WithoutFailedAsync(
                _configuration.ConcurrentTaskCount,
                _taskContext.Logger,
                async current =>
                {
                    // The server already holds this content, so nothing is uploaded. The file
                    // counts as deduplicated and finishes here.
                    if (!current.TransferNeeded)
                    {
                        _taskContext.Logger.Verbose(nameof(Flows), nameof(SendFileFlow),
                            "File '{File}' exists on the server",
                            current.FileInfo.FullName);
                        _progressProvider.ReportProgress(new BackupProgressValue { DeduplicatedFiles = 1 });
                        current.ShouldRetry = false;
                        Interlocked.Decrement(ref _sendingFilesCount);
                        TrySetNoMoreFiles();

                        return current;
                    }

                    try
                    {
                        // After a successful upload the file leaves the counter but stays in the
                        // stream so ConfirmBackupFlow can confirm it.
                        await _serverService.SendFileToServerAsync(current, cancellationToken);
                        current.ShouldRetry = false;
                        Interlocked.Decrement(ref _sendingFilesCount);
                        TrySetNoMoreFiles();
                    }
                    catch (FileChangedException fileChangedException)
                    {
                        // The transfer already started is cancelled on the server first. The file
                        // is then either requeued or, after the last retry, failed.
                        await CancelSendFileAsync(current, fileChangedException, cancellationToken);
                        await HandleFileChangedExceptionAsync(current, fileChangedException, cancellationToken);
                    }
                    catch (FileNotFoundException)
                    {
                        // A file gone from disk is rethrown as ObjectRemovedException, so it
                        // reaches the failure callback.
                        throw new ObjectRemovedException(current.FileInfo.FullName);
                    }

                    return current;
                },
                async (currentException, current) =>
                {
                    var errorCode = ErrorCode.OtherError;
                    Exception exceptionToLog;
                    // A FileChangedException here is the one rethrown after the last retry, and
                    // CancelSendFileAsync has already run for it, so only the error is recorded.
                    // Any other failure cancels the transfer now.
                    if (currentException is FileChangedException)
                    {
                        errorCode = _taskContext.ErrorHandler.SetError(current.FileInfo.FullName, currentException);
                        exceptionToLog = currentException;
                    }
                    else
                    {
                        (errorCode, exceptionToLog) =
                            await CancelSendFileAsync(current, currentException, cancellationToken);
                    }

                    // Reported as a failed file directly, because SendMetadataFlow already removed
                    // directories from this stream.
                    ReportFailFileProgress();
                    LogErrorForObject(exceptionToLog, current.FileInfo.FullName, errorCode);
                    Interlocked.Decrement(ref _sendingFilesCount);
                    TrySetNoMoreFiles();
                    // interrupt gets the exception that was logged. When the cancel request itself
                    // failed, that is the cancel failure rather than the upload failure.
                    interrupt(errorCode, exceptionToLog);
                })
            .Where(w => !w.ShouldRetry);
    }

    public Flow<TransferObject, TransferObject, NotUsed> ConfirmBackupFlow(CancellationToken cancellationToken)
    {
        return Flow
            .Create<TransferObject>()
            .SelectAndCatchShutdownAsync(
                1,
                async current =>
                {
                    try
                    {
                        // The object is confirmed in the database first. Any error left from an
                        // earlier attempt is then cleared, and only after that is the processing
                        // mark released. The in-flight count was already lowered in SendFileFlow.
                        await _taskContext.Database.ConfirmFileServerBackupAsync(current, cancellationToken);
                        _taskContext.ErrorHandler.ClearError(current.FileInfo.FullName);
                        _progressProvider.ReportProgress(new BackupProgressValue { ProcessedFiles = 1 });
                        _uniqueFileProcessor.UnmarkProcessingFile(current.FileInfo.FullName);
                        return current;
                    }
                    catch (Exception e)
                    {
                        // The failure is logged with the object's name and rethrown unchanged.
                        _taskContext.Logger.Error(nameof(Flows), nameof(ConfirmBackupFlow), e,
                            "Failed for object {Current}", current.FileInfo.FullName);
                        throw;
                    }
                });
    }

    public void SetFilesystemScanned()
    {
        // From now on TrySetNoMoreFiles may close the channel.
        _isFilesystemScanned = true;
    }

    public bool TrySetNoMoreFiles()
    {
        // All three conditions must hold. Example: with the scan done, the channel empty and the
        // counter at 2, the channel stays open; after two more decrements the next call closes it,
        // GetObjectsToSendAsync ends and the method returns true.
        if (_isFilesystemScanned && _filesToSendChannel.Count == 0 && _sendingFilesCount == 0)
        {
            _filesToSendChannel.Close();
            return true;
        }

        return false;
    }

    /// <summary>
    /// A snapshot for debug logs. It shows the normal and feedback parts of the channel separately
    /// next to the flag and the counter.
    /// </summary>
    public object NoMoreFilesDebugData => new
    {
        _isFilesystemScanned,
        _filesToSendChannel.NormalCount,
        _filesToSendChannel.FeedbackCount,
        _sendingFilesCount
    };

    /// <summary>
    /// The channel is replaced because a closed channel cannot be reopened for the next run, and
    /// the in-flight count starts again at zero, whatever an interrupted run left in it.
    /// </summary>
    public void Reset()
    {
        _filesToSendChannel = new FeedbackChannel<FilteredObject>(QueueSize);
        _isFilesystemScanned = false;
        _sendingFilesCount = 0;
    }

    private void ReportTotalProgress(FilteredObject filteredObject)
    {
        ArgumentNullException.ThrowIfNull(filteredObject.FileSystemInfo, nameof(filteredObject.FileSystemInfo));

        if (filteredObject.FileSystemInfo.IsDirectory)
        {
            _progressProvider.ReportProgress(new BackupProgressValue { TotalDirectories = 1 });
        }
        else
        {
            // Links add no size. Example: a 4096-byte file adds TotalSize 4096, while a link to it
            // adds 0.
            var size = filteredObject.FileSystemInfo.IsLink() ? 0 : filteredObject.FileSystemInfo.Length;
            _progressProvider.ReportProgress(new BackupProgressValue { TotalFiles = 1, TotalSize = size });
        }
    }

    private void ReportFailProgress(FilteredObject filteredObject)
    {
        ArgumentNullException.ThrowIfNull(filteredObject.FileSystemInfo, nameof(filteredObject.FileSystemInfo));

        if (filteredObject.FileSystemInfo.IsDirectory)
        {
            _progressProvider.ReportProgress(new BackupProgressValue { FailedDirectories = 1 });
        }
        else
        {
            ReportFailFileProgress();
        }
    }

    /// <summary>
    /// Overload for the later stages, where FileInfo decides between a directory and a file.
    /// </summary>
    private void ReportFailProgress(TransferObject transferObject)
    {
        if (transferObject.FileInfo.IsDirectory)
        {
            _progressProvider.ReportProgress(new BackupProgressValue { FailedDirectories = 1 });
        }
        else
        {
            ReportFailFileProgress();
        }
    }

    private void ReportFailFileProgress()
    {
        _progressProvider.ReportProgress(new BackupProgressValue { FailedFiles = 1 });
    }

    /// <summary>
    /// When this is called from a lambda, CallerMemberName gives the flow method that contains the
    /// lambda, such as SendFileFlow.
    /// </summary>
    private void LogErrorForObject(Exception ex, string objectId, ErrorCode errorCode,
        [CallerMemberName] string? callerMemberName = null)
    {
        switch (errorCode)
        {
            // Logged as a warning with the numeric code and without the exception.
            case ErrorCode.SystemUsedByAnotherProcess:
                _taskContext.Logger.Warning(nameof(Flows), callerMemberName,
                    "Failed for object: '{ObjectId}' Error: {Error}", objectId, (int)errorCode);
                break;
            case ErrorCode.SystemSocketError:
                // Logs the socket error code when a SocketException can be found in the exception,
                // and otherwise a note that none was found.
                var socketException = ex.GetSocketException();
                if (socketException is null)
                {
                    _taskContext.Logger.Error(nameof(Flows), callerMemberName,
                        "Failed for object: '{ObjectId}' SocketError without exception", objectId);
                    break;
                }

                _taskContext.Logger.Error(nameof(Flows), callerMemberName,
                    "Failed for object: '{ObjectId}' SocketError: {SocketError}", objectId, socketException.SocketErrorCode);
                break;
            // Only OtherError logs the full exception. Other codes log just their number.
            case ErrorCode.OtherError:
                _taskContext.Logger.Error(nameof(Flows), callerMemberName, ex,
                    "Failed for object: '{ObjectId}'", objectId);
                break;
            default:
                _taskContext.Logger.Error(nameof(Flows), callerMemberName,
                    "Failed for object: '{ObjectId}' Error: {Error}", objectId, (int)errorCode);
                break;
        }
    }

    /// <summary>
    /// ShouldRetry and RetryCount travel with the object across requeues. Example: with a
    /// configured RetryCount of 3, the first and second changes requeue the file, and the third
    /// makes RetryCount 3 and throws.
    /// </summary>
    private async Task HandleFileChangedExceptionAsync(TransferObject current, FileChangedException exception,
        CancellationToken cancellationToken, [CallerMemberName] string methodName = "")
    {
        current.ShouldRetry = true;
        current.RetryCount++;
        if (current.RetryCount >= _configuration.RetryCount)
        {
            throw exception;
        }

        _taskContext.Logger.Warning(nameof(Flows), methodName, "File '{Filename}' is changed #{RetryCount}. " +
                                                               "Waiting for {WaitingTime}",
            current.FileInfo.FullName, current.RetryCount, _configuration.WaitingTimeSpan);

        // Waits before reloading so the file has time to settle. Cancellation ends the wait by
        // throwing.
        await Task.Delay(_configuration.WaitingTimeSpan, cancellationToken);

        // Reloads the file's info and attributes so the next attempt sees its current state. The
        // backup action and retry state are carried over.
        var reloadedFile = _filesystemProvider.GetFileInfo(current.FileInfo.FullName);
        var reloadedAttributes = _filesystemProvider.GetFilesystemAttributes(reloadedFile);
        var reloadedFilteredObject = new FilteredObject(reloadedFile, reloadedAttributes, current.BackupAction)
        {
            ShouldRetry = current.ShouldRetry,
            RetryCount = current.RetryCount
        };
        // Written to the feedback side with no counter increment, because the object was counted
        // when it was first queued.
        await _filesToSendChannel.WriteFeedbackAsync(reloadedFilteredObject, cancellationToken);
    }

    /// <summary>
    /// Returns the error code and the exception the caller should log and report.
    /// </summary>
    private async Task<(ErrorCode, Exception)> CancelSendFileAsync(TransferObject current, Exception currentException,
        CancellationToken cancellationToken)
    {
        ErrorCode errorCode;
        Exception exception;
        // With the server unavailable, no cancel request is sent and the original error is
        // recorded.
        if (currentException is ServerUnavailableException)
        {
            errorCode = _taskContext.ErrorHandler.SetError(current.FileInfo.FullName, currentException);
            exception = currentException;
        }
        else
        {
            try
            {
                await _serverService.SendCancelAsync(current.TransferGuid, cancellationToken);
                errorCode = _taskContext.ErrorHandler.SetError(current.FileInfo.FullName, currentException);
                exception = currentException;
            }
            catch (Exception e)
            {
                // If the cancel request fails, that failure replaces the original one as the
                // recorded and returned error.
                _taskContext.Logger.Error(nameof(Flows), nameof(CancelSendFileAsync), e,
                    "Can't cancel sending file for file '{File}'", current.FileInfo.FullName);
                errorCode = _taskContext.ErrorHandler.SetError(current.FileInfo.FullName, e);
                exception = e;
            }
        }

        return (errorCode, exception);
    }

    private string LogDebugInformationWithProgress()
    {
        return $"Queue stats: {NoMoreFilesDebugData}";
    }
}
