/*
 * Registers, as singletons, a factory that builds a Logger for a given name, and the AppLogger.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Tallatix.Sbr.OsAgent.Providers.Logger;

internal static class Extensions
{
    public static void AddLoggerProvider(this IServiceCollection services)
    {
        services.AddSingleton<ILogger.Factory>(s => name => new Logger(name));
        services.AddSingleton<AppLogger>();
    }
}
