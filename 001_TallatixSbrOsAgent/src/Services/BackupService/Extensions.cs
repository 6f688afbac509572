/*
 * Registers the backup service, its processors, data sources and helpers in a dependency-injection
 * collection. This must run before the service provider is built.
 */
using Microsoft.Extensions.DependencyInjection;

using Tallatix.Sbr.OsAgent.Providers.Progress;
using Tallatix.Sbr.OsAgent.Services.BackupService.DataSources;
using Tallatix.Sbr.OsAgent.Services.BackupService.DataSources.ChangedFiles;
using Tallatix.Sbr.OsAgent.Services.BackupService.Processors;

namespace Tallatix.Sbr.OsAgent.Services.BackupService;

public static class Extensions
{
    /// <summary>
    /// Every registration is scoped, so one instance is shared within a scope and separate scopes
    /// get separate instances. Calling this twice adds duplicate registrations, and the last one
    /// wins for single resolution.
    /// </summary>
    public static void AddBackupService(this IServiceCollection builder)
    {
        builder.AddScoped<IBackupService, BackupService>();
        builder.AddScoped<Flows>();
        builder.AddScoped<IFilterBackup, FilterBackup>();
        builder.AddScoped<IBackupProgressProvider, BackupProgressProvider>();
        builder.AddScoped<IMissingParentProcessor, MissingParentProcessor>();
        builder.AddScoped<IDeletedObjectsProcessor, DeletedObjectsProcessor>();
        builder.AddScoped<IRuleChangedProcessor, RuleChangedProcessor>();
        builder.AddScoped<IUniqueFileProcessor, UniqueFileProcessor>();
        builder.AddScoped<IMetadataRecoveryProcessor, MetadataRecoveryProcessor>();
        builder.AddScoped<IChangedFilesProvider, ChangedFilesProvider>();
        // Registered without an interface, so consumers must request the concrete class.
        builder.AddScoped<FilesystemBackupDataSource>();
        builder.AddScoped<IBackupDataSourceFactory, BackupDataSourceFactory>();
    }
}
