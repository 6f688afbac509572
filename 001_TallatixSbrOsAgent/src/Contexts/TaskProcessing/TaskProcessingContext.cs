using Tallatix.Sbr.OsAgent.Providers.ErrorHandler;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsAgent.Services;

namespace Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;

/// <summary>
/// Scoped context. TaskExecutor calls Initialize right after creating the task's scope, before it
/// resolves any service of the task, because those services read TaskGuid and Logger when built.
/// </summary>
internal class TaskProcessingContext : ITaskProcessingContext
{
    private IDatabaseService? _database;

    public TaskProcessingContext(AppLogger appLogger, IErrorHandler errorHandler)
    {
        Logger = appLogger;
        ErrorHandler = errorHandler;
    }

    public string TaskGuid { get; private set; } = "APP";

    public ILogger Logger { get; private set; }

    public IErrorHandler ErrorHandler { get; }

    public IDatabaseService Database => _database ?? throw new InvalidOperationException("No task runs in this scope");

    public CancellationTokenSource CancellationTokenSource { get; private set; } = new();

    public DateTimeOffset? TimeStamp { get; set; }

    public void Initialize(string taskGuid, ILogger logger, IDatabaseService database, CancellationTokenSource cancellationTokenSource)
    {
        TaskGuid = taskGuid;
        Logger = logger;
        _database = database;
        CancellationTokenSource = cancellationTokenSource;
    }
}
