/*
 * Times an asynchronous action with a stopwatch and writes debug entries before and after it; the
 * generic overload also returns the action's result.
 */
using System.Diagnostics;
using Tallatix.Sbr.OsAgent.Providers.Logger;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Helpers;

internal class BenchmarkHelper
{
    public static async Task TimeMeasureAsync(
        ILogger logger,
        string className,
        string methodName,
        string template,
        Func<Task> action)
    {
        var sw = Stopwatch.StartNew();
        // Finish is logged in finally, so elapsed time is reported even when the action throws,
        // and the exception still reaches the caller.
        try
        {
            logger.Debug(className, methodName, "Start {Template}", template);
            await action();
        }
        finally
        {
            sw.Stop();
            logger.Debug(className, methodName, "Finish {Template} in {Elapsed}", template, sw.Elapsed);
        }
    }

    public static async Task<T> TimeMeasureAsync<T>(
        ILogger logger,
        string className,
        string methodName,
        string template,
        Func<Task<T>> action)
    {
        // Timing starts before the start entry is written, so Elapsed includes that logging call.
        var sw = Stopwatch.StartNew();
        try
        {
            logger.Debug(className, methodName, "Start {Template}", template);
            return await action();
        }
        finally
        {
            sw.Stop();
            logger.Debug(className, methodName, "Finish {Template} in {Elapsed}", template, sw.Elapsed);
        }
    }
}
