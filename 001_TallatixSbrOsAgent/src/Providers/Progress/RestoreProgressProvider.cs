using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.Progress.Models;
using Tallatix.Sbr.OsAgent.Services.Server;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Providers.Progress;

internal class RestoreProgressProvider : ProgressProviderBase, IRestoreProgressProvider
{
    private readonly IServerService _serverService;

    private readonly RestoreProgressValue _currentProgress = new();

    public RestoreProgressProvider(ITaskProcessingContext taskContext, IConfigurationProvider configuration, IServerService serverService)
        : base(taskContext, configuration)
    {
        _serverService = serverService;
    }

    protected override async Task SendProgressInternalAsync(CancellationToken cancellationToken)
    {
        // The request is taken under the lock, and only what it sent is taken off once the send
        // returns: progress reported meanwhile stays, and a thrown send leaves all for a later
        // tick.
        RestoreTaskProgressRequest progressRequest;
        lock (_currentProgress)
            progressRequest = _currentProgress.ToProgressRequest();
        await _serverService.SendRestoreProgressAsync(progressRequest, cancellationToken);
        lock (_currentProgress)
            _currentProgress.ClearDelta(progressRequest);
    }

    protected override IProgressPercentValue GetCurrentProgress()
    {
        return _currentProgress;
    }

    protected override string GetDebugData()
    {
        // Returning null suppresses the debug log line in the base.
        return null;
    }

    /// <summary>
    /// Totals are kept as the largest reported value; processed and failed counts are added.
    /// </summary>
    public void ReportProgress(RestoreProgressValue progress)
    {
        lock (_currentProgress)
            _currentProgress.UpdateProgress(progress);
    }
}
