/*
 * Collects backup progress from workers into one BackupProgressValue, which the base class's timer
 * then sends to the server. ReportProgress merges each report while holding a lock on that value.
 * SendProgressInternalAsync takes a snapshot under the same lock, sends it, and then subtracts the
 * failure deltas that were sent.
 */
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.Progress.Models;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions;
using Tallatix.Sbr.OsAgent.Services.Server;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Providers.Progress;

internal class BackupProgressProvider : ProgressProviderBase, IBackupProgressProvider
{
    private readonly IServerService _serverService;
    /// <summary>
    /// Optional hook. When set, its text is written to the debug log on each send; when null, no
    /// debug line is written.
    /// </summary>
    public Func<string> DebugLogFunc { get; set; }
    /// <summary>
    /// Also used as the lock object for merges, snapshots and delta clears.
    /// </summary>
    private readonly BackupProgressValue _currentProgress = new();

    public BackupProgressProvider(IServerService serverService, ITaskProcessingContext taskContext, IConfigurationProvider configuration)
        : base(taskContext, configuration)
    {
        _serverService = serverService;
    }

    protected override async Task SendProgressInternalAsync(CancellationToken cancellationToken)
    {
        BackupTaskProgressRequest progressRequest;
        lock (_currentProgress)
            progressRequest = _currentProgress.ToProgressRequest();
        await _serverService.SendBackupProgressAsync(progressRequest, cancellationToken);
        // Only the sent deltas are taken off once the send returns: failures reported meanwhile
        // stay, and if it throws, all stay and go out with a later tick.
        lock (_currentProgress)
            _currentProgress.ClearDelta(progressRequest);
    }

    protected override IProgressPercentValue GetCurrentProgress()
    {
        return _currentProgress;
    }

    protected override string GetDebugData()
    {
        return DebugLogFunc?.Invoke();
    }

    public void SetFilesystemScanned()
    {
        // Marks the scan as finished, so Percent stops returning 0 and starts dividing processed
        // files by total files.
        _currentProgress.SetFilesystemScanned();
    }

    public void ReportProgress(BackupProgressValue progress)
    {
        lock (_currentProgress)
            _currentProgress.UpdateProgress(progress);
    }
}
