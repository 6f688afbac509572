/*
 * Entry point: builds the host, applies application migrations, and lets the command-line helper
 * decide whether the service should start at all. Before running the host it refuses to start a
 * second instance or, on macOS, to start without full disk access. It then logs the version and
 * agent GUID and runs the host until shutdown. An ApplicationExitCodeException supplies its own
 * exit code, and any other exception returns -1.
 */
namespace Tallatix.Sbr.OsAgent;

using Infrastructure.Exceptions;
using Infrastructure;
using Infrastructure.Helpers;
using Infrastructure.Helpers.CLI;
using Infrastructure.Utils.CLIParser;
using Migrations;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Providers.Configuration;
using Providers.FilesystemProvider;
using Providers.Logger;
using Serilog;

public static class Program
{
    const string ServiceName = "sbr-osagent";
    
    public static async Task<int> Main(string[] args)
    {
        Providers.Logger.ILogger logger = new Logger("APP");
        // Serilog's static logger is set before the host is built, so UseSerilog and startup
        // failures write through the same logger.
        Log.Logger = logger.InternalLogger;

        try
        {
            using var host = CreateHost(args);

            await using var scope = host.Services.CreateAsyncScope();
            
            // Migrations run before argument handling, so they are applied even for command-line
            // invocations that exit early.
            ApplicationMigration.ApplyApplicationMigration(scope.ServiceProvider);
            
            try
            {
                // A false result means the arguments named a command that was handled immediately.
                // The process then exits with 0 without running the host.
                if (await CliHelper.ShouldRunApp(scope.ServiceProvider, args) == false)
                {
                    return 0;
                }
            }
            catch (CliParserException cliException)
            {
                logger.Fatal(cliException.Message);
                await Console.Error.WriteLineAsync(cliException.Message);
                Console.WriteLine(CliUsageGenerator<CliCommands>.GenerateUsage());
                // A parse error prints the message and the usage text, then leaves through the
                // exit-code catch below.
                throw ApplicationExitCodeException.ArgumentParser;
            }

            // The using declaration keeps the helper alive until Main returns, which covers the
            // whole host run.
            using var appSingleInstanceHelper = new AppSingleInstanceHelper();
            
            if (appSingleInstanceHelper.IsRunning())
            {
                throw ApplicationExitCodeException.ServiceIsRunning(ServiceName);
            }

            if (System.OperatingSystem.IsMacOS())
            {
                if (!MacFilesystemProvider.HasFullDiskAccess())
                {
                    throw ApplicationExitCodeException.MissingFullDiskAccess;
                }
            }
            
            var versionInfo = VersionHelper.GetFileVersion();
            logger.Information($"{versionInfo.ProductName} {versionInfo.Version}");
            
            var configurationProvider = scope.ServiceProvider.GetRequiredService<Providers.Configuration.IConfigurationProvider>();

            if (!string.IsNullOrEmpty(configurationProvider.AgentGuid))
            {
                logger.Information($"Agent GUID: {configurationProvider.AgentGuid}");
            }
            
            await host.RunAsync();
            
            return 0;
        }
        catch (ApplicationExitCodeException exitCodeException)
        {
            if (exitCodeException.Message != null)
            {
                logger.Fatal(exitCodeException.Message);
                await Console.Error.WriteLineAsync(exitCodeException.Message);
            }

            return exitCodeException.ExitCode;
        }
        catch (Exception e)
        {
            // An empty exception message is replaced so the log and stderr still get readable
            // text.
            var message = string.IsNullOrEmpty(e.Message) ? "Critical exception" : e.Message;
            logger.Fatal(e, message);
            await Console.Error.WriteLineAsync(message);
            return -1;
        }
    }

    internal static IHost CreateHost(string[] args)
    {
        return Host.CreateDefaultBuilder(args)
            .RemoveDefaultJsonConfigurations()
            .UseWindowsService()
            .ConfigureServices(DependencyInjection.Configure)
            .UseDefaultServiceProvider((c) =>
            {
                // ValidateOnBuild makes Build fail immediately if a registered service cannot be
                // constructed, instead of failing at first use.
                c.ValidateOnBuild = true;
            })
            .UseSerilog()
            .Build();
    }

    /// <summary>
    /// Removes every JSON configuration source the default builder adds, such as the appsettings
    /// files, and leaves the other sources in place.
    /// </summary>
    private static IHostBuilder RemoveDefaultJsonConfigurations(
        this IHostBuilder builder
    ) {
        return builder.ConfigureAppConfiguration((hostingContext, config) =>
        {
            // The sources are copied to a list first, because removing items from a collection
            // while enumerating it would throw.
            var sourcesToRemove = config.Sources.Where(w => w is Microsoft.Extensions.Configuration.Json.JsonConfigurationSource).ToList();

            foreach (var source in sourcesToRemove)
            {
                config.Sources.Remove(source);
            }
        });
    }
}
