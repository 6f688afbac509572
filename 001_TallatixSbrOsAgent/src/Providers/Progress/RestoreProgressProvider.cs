using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.Progress.Models;
using Tallatix.Sbr.OsAgent.Services.Server;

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
        // Deltas are cleared only after the send returns; a thrown send leaves them for a later
        // tick.
        await _serverService.SendRestoreProgressAsync(_currentProgress.ToProgressRequest(), cancellationToken);
        lock (_currentProgress)
            _currentProgress.ClearDelta();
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
