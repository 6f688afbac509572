namespace Tallatix.Sbr.OsAgent.Services;

/// <summary>
/// Service for executing agent tasks.
/// </summary>
public interface ITaskExecutor
{
    /// <summary>
    /// Polls the server for tasks and runs each new one, until the token is cancelled or the server
    /// no longer knows the agent.
    /// </summary>
    /// <param name="stoppingToken">Cancellation token. Do not cancel the tasks if we are shutting down.</param>
    /// <returns>Asynchronous task.</returns>
    Task FetchLoopAsync(CancellationToken stoppingToken);
}
