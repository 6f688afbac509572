namespace Tallatix.Sbr.OsAgent.Services;

/// <summary>
/// Interface for the service that sends a heartbeat to the server.
/// </summary>
internal interface IHeartBeatService
{
    /// <summary>
    /// Starts to send the server heart beat, one every heartbeat interval until the token is
    /// cancelled or the service is stopped.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The task.</returns>
    Task InitAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Sends the last heartbeat and stops the service.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The task.</returns>
    Task SendApplicationTerminatedSignalAsync(CancellationToken cancellationToken);
}
