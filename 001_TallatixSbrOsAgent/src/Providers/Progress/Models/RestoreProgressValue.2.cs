using System.Runtime.CompilerServices;

namespace Tallatix.Sbr.OsAgent.Providers.Progress.Models;

/// <summary>
/// Progress value for restore tasks.
/// </summary>
/// <param name="TransferredBytes">Transferred bytes and percent.</param>
internal record RestoreProgressValue(ProgressValue<long> TransferredBytes) : IProgressValue<RestoreProgressValue>
{
    /// <summary>
    /// Only the delta is reset. The accumulated Value is kept.
    /// </summary>
    public void ClearDelta()
    {
        this.TransferredBytes.DeltaValue = 0;
    }

    /// <summary>
    /// Only the incoming Value is passed on, and its DeltaValue is not read.
    /// </summary>
    public void UpdateProgress(RestoreProgressValue progress)
    {
        this.TransferredBytes.UpdateProgress(progress.TransferredBytes.Value);
    }
}
