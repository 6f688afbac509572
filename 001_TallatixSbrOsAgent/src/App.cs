/*
 * Runs the agent's main work as a hosted background service. It starts the heartbeat and the
 * task-fetch loop together, and stops the host if either of them faults. Otherwise it checks for
 * cancellation every ten seconds, and on cancellation it sends a termination signal through the
 * heartbeat service before stopping the host. A REST client built in the constructor is used to
 * log connection settings and to report task states. EnsureRunningTasksConsistencyAsync compares
 * the server's running task IDs with the locally processed list and reports each unknown one as
 * failed, with a stored database timestamp when the backup-timestamp feature is on.
 */
namespace Tallatix.Sbr.OsAgent;

using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Hosting;
using Tallatix.Sbr.OsAgent.Services.RestClientService;
using Providers.Logger;
using Services;
using Providers.Configuration;
using Services.RestClientService.Middleware;
using Providers.FeatureToggle;
using Providers.OperatingSystemProvider;
using Microsoft.FeatureManagement;
using Microsoft.Extensions.DependencyInjection;
using Tallatix.Sbr.OsServer.Models;
using static Tallatix.Sbr.OsServer.Models.NextTaskFeatureToggleDTO;

internal class App : BackgroundService
{
    /// <summary>
    /// IDs of tasks this agent is processing. The caller may pass in an existing list to share it;
    /// otherwise a new empty list is used. It is also the lock object in
    /// EnsureRunningTasksConsistencyAsync, so other code touching it should lock on it too.
    /// </summary>
    private readonly List<string> _processingTasks;
    private readonly IHostApplicationLifetime _hostApplicationLifetime;
    private readonly AppLogger _appLogger;
    private readonly IRestClient _restClient;
    private readonly ITaskExecutor _taskExecutor;
    private readonly IHeartBeatService _heartBeatService;
    private readonly IFeatureToggleDefinitions _featureToggleDefinitions;
    private readonly IFeatureManager _featureManager;
    private readonly IServiceScopeFactory _serviceScopeFactory;

    public App(
        IHostApplicationLifetime hostApplicationLifetime,
        AppLogger appLogger,
        ITaskExecutor taskExecutor,
        IHeartBeatService heartBeatService,
        IOperatingSystemProvider operatingSystemProvider,
        IConfigurationProvider configuration,
        ITokenManager tokenManager,
        RestClient.FactoryWithConfiguration restClientFactory,
        IFeatureToggleDefinitions featureToggleDefinitions,
        IFeatureManager featureManager,
        IServiceScopeFactory serviceScopeFactory,
        List<string>? processingTasks = null
    ) {
        _hostApplicationLifetime = hostApplicationLifetime;
        _appLogger = appLogger;
        _taskExecutor = taskExecutor;
        _heartBeatService = heartBeatService;
        _featureToggleDefinitions = featureToggleDefinitions;
        _featureManager = featureManager;
        _serviceScopeFactory = serviceScopeFactory;
        _processingTasks = processingTasks ?? new List<string>();
        // The client is built here through the factory rather than injected directly, using the
        // configuration, OS provider, logger and token manager, and tagged "APP".
        _restClient = restClientFactory.Invoke(
            configuration,
            operatingSystemProvider,
            appLogger,
            tokenManager,
            "APP");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        const string methodName = nameof(ExecuteAsync);

        _appLogger.Information("App", methodName, "HTTPS connection is {Status}", _restClient.Configuration.AcceptInvalidCertificate ? "allowing invalid certificates" : "enabled");

        try
        {
            if (_restClient.Configuration.ProxyEnabled)
            {
                _appLogger.Information(
                    _restClient.Configuration.AuthenticationRequired ? "Proxy is enabled with authentication" : "Proxy is enabled without authentication");
            }
            
            try
            {
                // Both loops are started before either is awaited, so they run concurrently.
                var heartbeatTask = _heartBeatService.InitAsync(stoppingToken);
                var nextTaskTask = _taskExecutor.FetchLoopAsync(stoppingToken);
                
                // WhenAny resumes when the first of the two ends, whether it completed, faulted or
                // was cancelled. It does not rethrow that task's exception, which is why IsFaulted
                // is checked next.
                await Task.WhenAny(heartbeatTask, nextTaskTask);

                // A task that completed normally or was cancelled does not enter this branch, so
                // control falls through to the polling loop below.
                if (heartbeatTask.IsFaulted || nextTaskTask.IsFaulted)
                {
                    _appLogger.Error(
                        "App",
                        methodName,
                        "Subprocess of App stopped gracefully"
                        );
                    _hostApplicationLifetime.StopApplication();
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                // Handles a cancellation exception raised while starting or awaiting the two
                // loops. In that case the host stops without a termination signal being sent.
                const string message = "ExecuteAsync was stopped by cancellation stoppingToken";
                _appLogger.Warning(
                    "App",
                    methodName,
                    message
                );
                _hostApplicationLifetime.StopApplication();
                return;
            }
            
            // Leaves only through one of the return statements: on cancellation, or when the check
            // itself throws.
            while (true)
            {
                try
                {
                    if (stoppingToken.IsCancellationRequested)
                    {
                        const string message = "ExecuteAsync stoppingToken was requested. Application will be stopped";
                        _appLogger.Warning(
                            nameof(App),
                            nameof(ExecuteAsync),
                            message
                        );
                        // CancellationToken.None is used because stoppingToken is already
                        // cancelled at this point, and passing it could cancel the send.
                        await _heartBeatService.SendApplicationTerminatedSignalAsync(CancellationToken.None);
                        _hostApplicationLifetime.StopApplication();
                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                    const string message = "ExecuteAsync was stopped by cancellation stoppingToken";
                    _appLogger.Warning(
                        "App",
                        methodName,
                        message
                    );
                    continue;
                }
                catch (Exception e)
                {
                    _appLogger.Error(
                        "App",
                        methodName,
                        e
                        );
                    await _heartBeatService.SendApplicationTerminatedSignalAsync(CancellationToken.None);
                    _hostApplicationLifetime.StopApplication();
                    return;
                }

                try
                {
                    // A cancellation during the delay is swallowed, so the next pass sees
                    // IsCancellationRequested and takes the shutdown path above.
                    await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
        catch (Exception e)
        {
            // Any other exception from the startup steps stops the host without sending a
            // termination signal.
            _appLogger.Error(
                "App",
                methodName,
                e
            );
            _hostApplicationLifetime.StopApplication();
        }
    }

    /// <summary>
    /// Reports as failed every task the server lists as running that this agent is not processing.
    /// For example, if the server reports [A, B] and _processingTasks holds [B], only A is sent as
    /// TaskFailed. A null list returns at once, and an empty one finds nothing to fail.
    /// </summary>
    internal async Task EnsureRunningTasksConsistencyAsync(
        List<string>? runningTasksFromServer,
        CancellationToken cancellationToken
    ) {
        if(runningTasksFromServer == null) return;

        List<string> tasksToFail;
        
        lock (_processingTasks)
        {
            // The comparison runs under the lock against a snapshot, while the network calls below
            // run outside it.
            tasksToFail = runningTasksFromServer.FindAll(serverTaskGuid => _processingTasks.All(processingTaskGuid => processingTaskGuid != serverTaskGuid));
        }

        if (!tasksToFail.Any()) return;

        DateTimeOffset? databaseTimeStamp = null;

        // The timestamp is read or created once and reused for every failed task. With the feature
        // off, null is sent.
        if (await _featureManager.IsEnabledAsync(FeatureToggleId.BackupTimestamp))
        {
            databaseTimeStamp = await GetDatabaseTimeStampOrSetNewAsync(cancellationToken);
        }
        
        foreach (var task in tasksToFail)
        {
            _appLogger.Warning("App", "EnsureRunningTasksConsistencyAsync","A running task was found on the server '{Task}'. It will fail", task);

            try
            {
                // Each task is reported on its own, so a failure for one task is logged and the
                // loop carries on with the rest.
                await _restClient.TaskSendStateAsync(task, TaskStateType.TaskFailed, [], databaseTimeStamp, cancellationToken);
            }
            catch (Exception e)
            {
                _appLogger.Error("App", "EnsureRunningTasksConsistencyAsync", e);
            }
        }
    }

    /// <summary>
    /// Returns the stored backup timestamp. If none exists, it stores and commits the current UTC
    /// time and returns that value.
    /// </summary>
    private async Task<DateTimeOffset?> GetDatabaseTimeStampOrSetNewAsync(
        CancellationToken cancellationToken
    ) {
        DateTimeOffset? result = null;
        
        // The database factory is resolved from a new async scope, which is disposed when the
        // method returns.
        await using var scope = _serviceScopeFactory.CreateAsyncScope();
        var databaseServiceFactory = scope.ServiceProvider.GetRequiredService<IDatabaseService.Factory>();
        // Holds any exception so the database service can be disposed in the finally block before
        // the exception is rethrown.
        Exception? exception = null;
        IDatabaseService? databaseService = null;

        try
        {
            databaseService = databaseServiceFactory(_appLogger);

            await databaseService!.InitializeDatabaseAsync(cancellationToken);
            var timestamp = await databaseService.GetPropertyValueAsync<DateTimeOffset>(PropertyKey.BackupTimestamp, cancellationToken);
        
            if (timestamp != null)
            {
                result = timestamp;
            }
            else
            {
                var value = DateTimeOffset.UtcNow;
                    
                await databaseService!.SetPropertyAsync(PropertyKey.BackupTimestamp, value, cancellationToken);
                await databaseService!.CommitTransactionAsync(cancellationToken);
                
                result = value;
            }
        }
        catch (Exception e)
        {
            exception = e;
        }
        finally
        {
            if (databaseService != null)
            {
                await databaseService.DisposeAsync();
            }
        }

        if (exception != null)
        {
            // Rethrows with the original stack trace preserved, so the caller sees where the
            // failure happened.
            ExceptionDispatchInfo.Capture(exception).Throw();
        }

        return result;
    }
}
