/*
 * Interrupts a task with an error code, which appears in the message and stays readable through
 * ErrorCode, alongside the causing exception.
 */
using System;
using Tallatix.Sbr.OsAgent.Providers.ErrorHandler;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Exceptions;

class InterruptTaskException : Exception
{
    public ErrorCode ErrorCode { get; private set; }

    public InterruptTaskException(ErrorCode errorCode, Exception innerException) :
        base($"Task is interrupted by '{errorCode}'", innerException)
    {
        ErrorCode = errorCode;
    }
}
