using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services;

/// <summary>
/// Service for executing agent tasks.
/// </summary>
public interface ITaskExecutor
{
    /// <summary>
    /// Initialize the service.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token. Do not cancel the tasks if we are shutting down.</param>
    void Initialize(CancellationToken cancellationToken);

    /// <summary>
    /// Execute the given task.
    /// </summary>
    /// <param name="task">Task to be executed.</param>
    /// <param name="featureToggles">Input dictionary that contains feature toggle definitions.</param>
    /// <returns>Asynchronous task.</returns>
    Task ExecuteTaskAsync(NextTaskResponse task, Dictionary<string, bool> featureToggles);
}
