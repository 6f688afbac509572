/*
 * Wraps a cancellation, keeping its message and the original exception as the inner exception.
 */
using System;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Exceptions;

public class ApplicationShutdownException : Exception
{
    public ApplicationShutdownException(OperationCanceledException exception) :
        base(exception.Message, exception)
    {
    }
}
