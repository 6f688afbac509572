/*
 * Registers the restore service, its flows, the restore filter and the restore progress provider
 * for dependency injection, all scoped, so each scope shares one instance of each.
 */
using Microsoft.Extensions.DependencyInjection;
using Tallatix.Sbr.OsAgent.Providers.Progress;
using Tallatix.Sbr.OsAgent.Services.Server;

namespace Tallatix.Sbr.OsAgent.Services.RestoreService;

public static class Extensions
{
    public static void AddRestoreService(this IServiceCollection builder)
    {
        builder.AddScoped<IRestoreService, RestoreService>();
        builder.AddScoped<Flows>();
        builder.AddScoped<IFilterRestore, FilterRestore>();
        builder.AddScoped<IRestoreProgressProvider, RestoreProgressProvider>();
    }
}
