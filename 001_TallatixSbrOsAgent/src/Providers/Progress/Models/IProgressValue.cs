namespace Tallatix.Sbr.OsAgent.Providers.Progress.Models;

/// <summary>
/// Progress value that can be updated.
/// </summary>
/// <typeparam name="T">Type of the progress value.</typeparam>
public interface IProgressValue<in T> : IProgressPercentValue
{
    /// <summary>
    /// Clears the delta of the progress.
    /// </summary>
    void ClearDelta();

    /// <summary>
    /// Updates the progress with the given value.
    /// </summary>
    /// <param name="progress">Progress value.</param>
    void UpdateProgress(T progress);
}
