/*
 * Pauses startup until a debugger attaches, but only when the program got no command-line
 * arguments and the environment variable parses as a boolean true; it then checks once a second,
 * logging on each pass.
 */
using Tallatix.Sbr.OsAgent.Providers.Logger;

namespace Tallatix.Sbr.OsAgent.Infrastructure;

internal static class DebuggerWaiter
{
    private const string WaitForDebuggerEnvironmentVariable = "OS_AGENT_WAIT_FOR_DEBUGGER";

    internal static bool ShouldWait(string[] args, string? configuredValue)
    {
        // An unset or unparsable variable makes TryParse fail, so the result is false; "true" in
        // any letter case passes.
        return args.Length == 0 && bool.TryParse(configuredValue, out var waitForDebugger) && waitForDebugger;
    }

    internal static async Task WaitAsync(string[] args, ILogger logger)
    {
        if (!ShouldWait(args, Environment.GetEnvironmentVariable(WaitForDebuggerEnvironmentVariable)))
            return;

        while (!System.Diagnostics.Debugger.IsAttached)
        {
            logger.Information("Waiting for debugger to attach");
            await Task.Delay(TimeSpan.FromSeconds(1));
        }

        logger.Information("Debugger attached");
    }
}
