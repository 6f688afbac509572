/*
 * Waits for the given span but returns normally when the token cancels. Callers learn of the
 * cancellation only by checking the token afterwards.
 */
using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Extensions;

public static class TaskExtensions
{
    public static async Task DelayNotFail(this TimeSpan time, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(time, cancellationToken);
        }
        catch (TaskCanceledException)
        {
        }
    }
}
