/*
 * Exception that carries only a message, with no inner exception.
 */
using System;

namespace Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Exceptions;

internal class IoctlException : Exception
{
    public IoctlException(string message) : base(message)
    {
    }
}
