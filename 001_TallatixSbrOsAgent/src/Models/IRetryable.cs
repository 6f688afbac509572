namespace Tallatix.Sbr.OsAgent.Models;

/// <summary>
/// Represents a retryable request.
/// </summary>
internal interface IRetryable
{
    /// <summary>
    /// Gets or sets a value indicating whether can be retried.
    /// </summary>
    public bool ShouldRetry { get; set; }

    /// <summary>
    /// Gets or sets the retry count.
    /// </summary>
    public int RetryCount { get; set; }
}
