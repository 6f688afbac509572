/*
 * Registers the agent's services with the dependency injection container and picks a lifetime for
 * each. Most infrastructure is a singleton shared across the process, configuration and checksum
 * calculation are transient, and the REST client, server service and error handler are scoped.
 * Provider and service groups are added through their own extension methods. The App hosted
 * service and feature management with a custom filter complete the setup, and Configure must run
 * before the service provider is built.
 */
using System.Net.NetworkInformation;
using Akka.Actor;
using Akka.Streams;
using Microsoft.FeatureManagement;

using Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.ErrorHandler;
using Tallatix.Sbr.OsAgent.Providers.FeatureToggle;
using Tallatix.Sbr.OsAgent.Providers.FilesystemProvider;
using Tallatix.Sbr.OsAgent.Providers.Hash;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsAgent.Providers.OperatingSystemProvider;
using Tallatix.Sbr.OsAgent.Providers.VSS;
using Tallatix.Sbr.OsAgent.Services;
using Tallatix.Sbr.OsAgent.Services.BackupService;
using Tallatix.Sbr.OsAgent.Services.RestClientService;
using Tallatix.Sbr.OsAgent.Services.RestoreService;
using Tallatix.Sbr.OsAgent.Services.Server;
using Tallatix.Sbr.OsAgent.Infrastructure.Utils.FilesystemPatternMatcher;
using Tallatix.Sbr.OsAgent.Infrastructure.Utils.ForbiddenModificationPath;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Middleware;

namespace Tallatix.Sbr.OsAgent.Infrastructure;

internal static class DependencyInjection
{
    internal static void Configure(IServiceCollection services)
    {
        services.AddLoggerProvider();
        services.AddSingleton<ITokenManager, OsServerTokenManager>();
        // Casting the static Create method to the delegate type registers the delegate itself, so
        // consumers inject RestClient.Factory and call it to build clients on demand.
        services.AddSingleton((RestClient.Factory)RestClient.Create);
        services.AddSingleton((RestClient.FactoryWithConfiguration)RestClient.Create);
        // The actor system is created here, when Configure runs rather than on first resolution,
        // and every consumer is handed the same instance.
        services.AddSingleton(ActorSystem.Create("system"));

        // The tasks in process, one list shared by TaskExecutor and App.
        services.AddSingleton(new List<string>());
        services.AddSingleton<ITaskExecutor, TaskExecutor>();
        services.AddSingleton<IHeartBeatService, HeartBeatService>();

        services.AddSingleton<FilesystemPatternMatcher>();
        
        services.AddSingleton<IVssBackup.Factory>(VssBackup.Create);

        services.AddSingleton<ForbiddenModificationPathFinder>();
        
        services.AddSingleton<IFeatureToggleDefinitions, FeatureToggleDefinitions>();
        services.AddSingleton<IFeatureDefinitionProvider, FeatureToggleProvider>();
        services.AddSingleton<IDatabaseService.Factory>(DatabaseService.Create);
        
        // Transient, so each resolution calls ConfigurationProvider.Load again and every consumer
        // gets its own newly loaded instance.
        services.AddTransient<IConfigurationProvider>(_ =>
        {
            return ConfigurationProvider.Load();
        });
        
        services.AddTransient<IChecksumCalculator, Blake3ChecksumCalculator>();
        
        services.AddTaskProcessingContext();
        
        // Scoped, so there is one RestClient per DI scope, separate from the factory delegates
        // registered above.
        services.AddScoped<IRestClient, RestClient>();
        services.AddScoped<IServerService, ServerService>();
        
        services.AddFilesystemProvider();
        
        services.AddScoped<IErrorHandler, ErrorHandler>();
        
        services.AddOperatingSystemProvider();
        
        services.AddBackupService();
        
        services.AddRestoreService();
        
        services.AddHostedService<App>();
        
        services.AddFeatureManagement()
            .AddFeatureFilter<FeatureToggleFilter>();
        
    }
}
