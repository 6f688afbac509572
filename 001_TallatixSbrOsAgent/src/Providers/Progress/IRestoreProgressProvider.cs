using Tallatix.Sbr.OsAgent.Providers.Progress.Models;

namespace Tallatix.Sbr.OsAgent.Providers.Progress;

/// <summary>
/// Provider that should be used to report progress for restore tasks managed by OSAgent.
/// </summary>
internal interface IRestoreProgressProvider : IProgressProvider
{
    /// <summary>
    /// Reports progress.
    /// </summary>
    /// <param name="progress">Value of the progress.</param>
    void ReportProgress(RestoreProgressValue progress);
}
