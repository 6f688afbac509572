/*
 * Runs server tasks in the background while the polling loop keeps going. FetchLoopAsync takes a
 * free slot from a semaphore, asks the server for the next task, stores the new feature toggles,
 * records the task's Guid in the shared processingTasks list, lets App reconcile the server's
 * running tasks, and then starts ExecuteTaskAsync without awaiting it. The slot and the list entry
 * are given back only when that task ends. ExecuteTaskAsync first runs the task, then reports its
 * state, so a failure in either step cannot prevent the other.
 */
using Microsoft.Extensions.Hosting;
using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.FeatureToggle;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsAgent.Providers.OperatingSystemProvider;
using Tallatix.Sbr.OsAgent.Providers.Progress;
using Tallatix.Sbr.OsAgent.Services.BackupService;
using Tallatix.Sbr.OsAgent.Services.RestClientService;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Middleware;
using Tallatix.Sbr.OsAgent.Services.RestoreService;
using Tallatix.Sbr.OsAgent.Services.Server;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services;

/// <summary>
/// Polls the server for the next task, at most ConcurrentTaskCount tasks running at once. Each
/// poll hands the feature toggles on and fails the tasks the server sees running that are not in
/// processingTasks (the list App checks). Each task runs in its own DI scope with its own database
/// and ends with its final state on the server. A task is never cancelled by shutdown.
/// </summary>
internal class TaskExecutor : ITaskExecutor
{
    /// <summary>
    /// Wait between polls when the server has no task to hand out.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly IServiceProvider _serviceProvider;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly AppLogger _appLogger;
    private readonly ILogger.Factory _loggerFactory;
    private readonly IDatabaseService.Factory _databaseServiceFactory;
    private readonly IFeatureToggleDefinitions _featureToggleDefinitions;
    private readonly IConfigurationProvider _configuration;
    private readonly IRestClient _restClient;
    /// <summary>
    /// Shared with App, which reads it to decide which server-side tasks are still alive; every
    /// access here is done under a lock on the list itself.
    /// </summary>
    private readonly List<string> _processingTasks;

    public TaskExecutor(
        IServiceProvider serviceProvider,
        IServiceScopeFactory serviceScopeFactory,
        AppLogger appLogger,
        ILogger.Factory loggerFactory,
        IDatabaseService.Factory databaseServiceFactory,
        IFeatureToggleDefinitions featureToggleDefinitions,
        IConfigurationProvider configuration,
        IOperatingSystemProvider operatingSystemProvider,
        ITokenManager tokenManager,
        RestClient.FactoryWithConfiguration restClientFactory,
        List<string> processingTasks)
    {
        _serviceProvider = serviceProvider;
        _serviceScopeFactory = serviceScopeFactory;
        _appLogger = appLogger;
        _loggerFactory = loggerFactory;
        _databaseServiceFactory = databaseServiceFactory;
        _featureToggleDefinitions = featureToggleDefinitions;
        _configuration = configuration;
        _processingTasks = processingTasks;
        // Built once per executor and reused for every poll.
        _restClient = restClientFactory(configuration, operatingSystemProvider, appLogger, tokenManager, "APP");
    }

    public async Task FetchLoopAsync(CancellationToken stoppingToken)
    {
        // App is built before it starts this loop, so it is resolved here rather than injected.
        var app = _serviceProvider.GetServices<IHostedService>().OfType<App>().Single();
        // Counts free task slots; with ConcurrentTaskCount 3, the fourth pass waits here until one
        // of the three running tasks releases its slot.
        using var freeSlots = new SemaphoreSlim(_configuration.ConcurrentTaskCount);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A slot is taken before polling, so the server is never asked for a task the
                // agent has no room to run.
                await freeSlots.WaitAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Shutdown only stops polling; tasks already started keep running.
                return;
            }

            // ServerException 1000 (decommissioned) and 1002 (not registered) escape and end the loop.
            var (newTask, runningTasks, featureToggles) = await _restClient.GetNextTaskCatchAllAsync(stoppingToken);

            // A null value keeps the toggles from the previous poll.
            if (featureToggles is not null)
            {
                _featureToggleDefinitions.FeatureToggles = featureToggles.ToFeatureToggles(_appLogger);
            }

            // The Guid is added before the consistency check so the task just handed out counts as
            // processing and is not failed by it.
            if (newTask?.Guid is not null)
            {
                lock (_processingTasks)
                    _processingTasks.Add(newTask.Guid);
            }

            await app.EnsureRunningTasksConsistencyAsync(runningTasks, stoppingToken);

            // No task was given: return the slot taken above and wait before the next poll.
            if (newTask?.Guid is null)
            {
                freeSlots.Release();
                await PollInterval.DelayNotFail(stoppingToken);
                continue;
            }

            // Not awaited, so the loop can fetch the next task while this one runs;
            // CancellationToken.None keeps shutdown from preventing the start.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ExecuteTaskAsync(newTask);
                }
                finally
                {
                    // Runs even if ExecuteTaskAsync throws, so the list entry and the slot are
                    // never leaked.
                    lock (_processingTasks)
                        _processingTasks.Remove(newTask.Guid);
                    freeSlots.Release();
                }
            }, CancellationToken.None);
        }
    }

    /// <summary>
    /// Runs one task and sends its final state: the service's DefaultTaskStateType with the error
    /// codes of its objects and the context's TimeStamp, or TaskFailed when the task threw.
    /// </summary>
    internal async Task ExecuteTaskAsync(NextTaskResponse nextTask)
    {
        // Non-null because FetchLoopAsync starts a task only when its Guid is set.
        var taskGuid = nextTask.Guid!;
        var logger = _loggerFactory(taskGuid);
        // Owned by this task and handed to the context; stopping the loop does not trigger it.
        using var cancellationTokenSource = new CancellationTokenSource();
        await using var scope = _serviceScopeFactory.CreateAsyncScope();
        var database = _databaseServiceFactory(logger);
        var context = scope.ServiceProvider.GetRequiredService<TaskProcessingContext>();
        context.Initialize(taskGuid, logger, database, cancellationTokenSource);
        // Remains null if the task fails before its type is handled, so no progress is sent then.
        IProgressProvider? progressProvider = null;
        TaskStateType state;

        try
        {
            logger.Information("Task {Type} started", nextTask.Type);
            // Inside the try so a database failure is reported as TaskFailed.
            await database.InitializeDatabaseAsync(cancellationTokenSource.Token);
            switch (nextTask.Type)
            {
                case TaskType.Backup:
                    var backupTask = new BackupTask(nextTask);
                    var backupService = scope.ServiceProvider.GetRequiredService<IBackupService>();
                    progressProvider = scope.ServiceProvider.GetRequiredService<IBackupProgressProvider>();
                    await backupService.BackupAsync(backupTask, cancellationTokenSource.Token);
                    state = backupService.DefaultTaskStateType;
                    break;
                case TaskType.Restore:
                    var restoreTask = new RestoreTask(nextTask);
                    var restoreService = scope.ServiceProvider.GetRequiredService<IRestoreService>();
                    progressProvider = scope.ServiceProvider.GetRequiredService<IRestoreProgressProvider>();
                    await restoreService.RestoreAsync(restoreTask, cancellationTokenSource.Token);
                    state = restoreService.DefaultTaskStateType;
                    break;
                default:
                    throw new NotSupportedException($"Task type '{nextTask.Type}' is not supported");
            }

            // Reached only if the service returned normally; a failed task commits nothing here.
            await database.CommitTransactionAsync(cancellationTokenSource.Token);
        }
        catch (Exception e)
        {
            // An InterruptTaskException records the code it carries.
            logger.Error(nameof(TaskExecutor), nameof(ExecuteTaskAsync), e, "Task failed");
            // Recorded before the state is sent so its code appears in GetTaskStateErrorCodes.
            context.ErrorHandler.SetError(taskGuid, e);
            state = TaskStateType.TaskFailed;
        }

        // Reporting uses CancellationToken.None and its own try, so a failed send is only logged
        // and never marks the task failed.
        try
        {
            if (progressProvider is not null)
                await progressProvider.SendProgressAsync(CancellationToken.None);

            var serverService = scope.ServiceProvider.GetRequiredService<IServerService>();
            await serverService.SendTaskStateAsync(state, context.ErrorHandler.GetTaskStateErrorCodes(), context.TimeStamp, CancellationToken.None);
            logger.Information("Task ended with state {State}", state);
        }
        catch (Exception e)
        {
            logger.Error(nameof(TaskExecutor), nameof(ExecuteTaskAsync), e, "Can't send the state of the task");
        }
        finally
        {
            // The database is disposed even when reporting fails, before the scope and token
            // source are disposed at method exit.
            await database.DisposeAsync();
        }
    }
}
