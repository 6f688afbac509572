/*
 * Adapts Akka.Streams flows so that per-item async work can fail without ending the stream, while
 * cancellation becomes an ApplicationShutdownException that does end it.
 * SelectAndCatchShutdownAsync converts only cancellation. WithoutFailedAsync also turns other
 * failures into a handler call plus a dropped element, and its Action overload forwards to the
 * Task overload. CreateNamedFailSupervisionStrategy builds attributes that log a stage exception
 * with the flow name and then stop the stage.
 */
using Akka.Streams;
using Akka.Streams.Dsl;
using Akka.Streams.Supervision;
using Tallatix.Sbr.OsAgent.Infrastructure.Exceptions;
using Tallatix.Sbr.OsAgent.Providers.Logger;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Extensions;

public static class AkkaExtensions
{
    /// <summary>
    /// Maps each element with up to parallelism concurrent calls, keeping upstream order as
    /// SelectAsync does. Any exception other than cancellation is left to fail the stage.
    /// </summary>
    public static Flow<T, TOut, TMat> SelectAndCatchShutdownAsync<T, TIn, TOut, TMat>(
        this Flow<T, TIn, TMat> flow,
        int parallelism,
        Func<TIn, Task<TOut>> asyncMapper
    )
    {
        return flow.SelectAsync(parallelism, async value =>
        {
            try
            {
                return await asyncMapper(value);
            }
            catch (OperationCanceledException exception)
            {
                throw new ApplicationShutdownException(exception);
            }
        });
    }
    
    public static Flow<T, TOut, TMat> WithoutFailedAsync<T, TIn, TOut, TMat>(
        this Flow<T, TIn, TMat> flow,
        int parallelism,
        ILogger logger,
        Func<TIn, Task<TOut>> asyncMapper,
        Func<Exception, TIn, Task> asyncExceptionMapper
    )
    where TOut : class
    {
        // exception is caught inside flow and stream won't be finished
        
        // any exception thrown in second flow will finish stream 
        return flow
            .SelectAsync(parallelism, async value =>
            {
                try
                {
                    var result = await asyncMapper(value);
                    return (value: result, exception: (Exception?) null);
                }
                catch (OperationCanceledException exception) when (exception.InnerException is not TimeoutException)
                {
                    throw new ApplicationShutdownException(exception);
                }
                catch (Exception exception)
                {
                    // The handler is awaited before the tuple is emitted, so a handler that throws
                    // fails the stage.
                    await asyncExceptionMapper(exception, value);
                    return (value: null as TOut, exception);
                }
            })
            .Where(w =>
            {
                // A success whose mapper returned null is logged and dropped. Failed items are
                // dropped without logging, because the handler above has already dealt with them.
                if (w is {value: null, exception: null})
                {
                    logger.Warning(nameof(AkkaExtensions), nameof(WithoutFailedAsync), "Empty object: {@Object}", w);
                }
                return w is {value: not null, exception: null};
            })
            .Select(s => s.value!);
    }

    public static Flow<T, TOut, TMat> WithoutFailedAsync<T, TIn, TOut, TMat>(
        this Flow<T, TIn, TMat> flow,
        int parallelism,
        ILogger logger,
        Func<TIn, Task<TOut>> asyncMapper,
        Action<Exception, TIn> exceptionMapper
    )
    where TOut : class
    {
        return flow.WithoutFailedAsync(
            parallelism: parallelism,
            logger: logger,
            asyncMapper: asyncMapper,
            asyncExceptionMapper: async (exception, data) =>
            {
                // Task.Run runs the synchronous handler on the thread pool; awaiting it lets its
                // exceptions surface through the Task overload.
                await Task.Run(() => exceptionMapper(exception, data));
            }
        );
    }
    
    public static Attributes CreateNamedFailSupervisionStrategy(this ILogger logger, string className, string methodName, string flowName)
    {
        return ActorAttributes.CreateSupervisionStrategy(exception =>
        {
            logger.Error(className, methodName, exception, "Akka pipeline fail: {FlowName}", flowName);
            // Stop is returned for every exception type, so the delegate exists only to log with
            // the flow name first.
            return Directive.Stop;
        });
    }
}
