/*
 * Base class for task progress reporters. A timer started in the constructor fires at each
 * configured interval and calls SendProgressAsync. That method logs the current percent and any
 * debug text, then runs the subclass's send while holding a one-slot semaphore. Subclasses supply
 * the progress value, the debug text and the actual send. If the send fails because the server
 * reports the task as not found or not running, the error is recorded and the whole task is
 * cancelled; any other failure is only logged.
 */
using System.Timers;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.Progress.Models;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions;

namespace Tallatix.Sbr.OsAgent.Providers.Progress;

internal abstract class ProgressProviderBase : IDisposable, IProgressProvider
{
    protected readonly ITaskProcessingContext _taskContext;
    private readonly System.Timers.Timer _timer;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private bool _disposed;

    protected ProgressProviderBase(ITaskProcessingContext taskContext, IConfigurationProvider configuration)
    {
        _taskContext = taskContext;
        // The timer starts here, so ticks begin one interval after construction without any
        // further call.
        _timer = new System.Timers.Timer(configuration.SendProgressInterval.TotalMilliseconds);
        _timer.Elapsed += TimerElapsed;
        _timer.Start();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Dispose stops further ticks but does not wait for a send already in progress. A second
        // call returns immediately.
        _timer.Elapsed -= TimerElapsed;
        _timer.Stop();
        _timer.Dispose();

        _disposed = true;
    }

    public async Task SendProgressAsync(CancellationToken cancellationToken)
    {
        var progress = GetCurrentProgress();
        _taskContext.Logger.Information("Sending progress: {Percent}% {@Progress}", progress.Percent, progress);

        var debug = GetDebugData();
        if (debug != null)
            _taskContext.Logger.Debug("ProgressProviderBase -> " + debug);

        try
        {
            // One send at a time, so a slow send and the next tick (or a task's last send) never
            // read the same deltas.
            await _sendLock.WaitAsync(cancellationToken);
            try
            {
                await SendProgressInternalAsync(cancellationToken);
            }
            finally
            {
                _sendLock.Release();
            }
        }
        catch (ServerException e) when (e.ErrorResponse.ErrorCode is (int)ErrorCode.TASK_NOT_RUNNING or (int)ErrorCode.TASK_NOT_FOUND)
        {
            _taskContext.Logger.Error(nameof(ProgressProviderBase), nameof(SendProgressAsync), e);
            _taskContext.ErrorHandler.SetError(_taskContext.TaskGuid, e);
            // Cancelling the task's token source ends the task. Any later tick then fails at
            // WaitAsync with OperationCanceledException, which the final catch logs.
            await _taskContext.CancellationTokenSource.CancelAsync();
        }
        catch (ServerTimeoutException)
        {
            // Timeouts are logged without the exception. Because the subclass never reaches its
            // delta clear, the unsent deltas remain for the next tick.
            _taskContext.Logger.Error(nameof(ProgressProviderBase), nameof(SendProgressAsync), "Server timeout");
        }
        catch (Exception e)
        {
            _taskContext.Logger.Error(nameof(ProgressProviderBase), nameof(SendProgressAsync), e);
        }
    }

    protected abstract Task SendProgressInternalAsync(CancellationToken cancellationToken);

    protected abstract IProgressPercentValue GetCurrentProgress();

    protected abstract string GetDebugData();

    private void TimerElapsed(object sender, ElapsedEventArgs e)
    {
        // Elapsed runs on a pool thread and blocks until the send finishes; with auto-reset, a
        // send slower than the interval lets the next tick wait for it (see SendProgressAsync).
        SendProgressAsync(_taskContext.CancellationTokenSource.Token).GetAwaiter().GetResult();
    }
}
