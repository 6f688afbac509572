using Tallatix.Sbr.OsAgent.Providers.ErrorHandler;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsAgent.Services;

namespace Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;

/// <summary>
/// State of the task that runs in the current DI scope. Outside a task (App, CLI) it carries the
/// "APP" logger and has no database.
/// </summary>
internal interface ITaskProcessingContext
{
    string TaskGuid { get; }

    /// <summary>
    /// Logger that stamps the task GUID on every line.
    /// </summary>
    ILogger Logger { get; }

    IErrorHandler ErrorHandler { get; }

    /// <summary>
    /// Database of the task, opened by TaskExecutor before the task runs.
    /// </summary>
    IDatabaseService Database { get; }

    /// <summary>
    /// Cancels the running task, e.g. when the server reports it as no longer running.
    /// </summary>
    CancellationTokenSource CancellationTokenSource { get; }

    /// <summary>
    /// Database timestamp that the final task state carries.
    /// </summary>
    DateTimeOffset? TimeStamp { get; set; }
}
