namespace Tallatix.Sbr.OsAgent.Providers.Progress.Models;

/// <summary>
/// Progress value that exposes a percentage.
/// </summary>
public interface IProgressPercentValue
{
    /// <summary>
    /// Gets the progress percent.
    /// </summary>
    int Percent { get; }
}
