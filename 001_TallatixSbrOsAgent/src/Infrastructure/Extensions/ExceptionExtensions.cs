/*
 * Finds a SocketException in an exception or its InnerException chain, checking the outermost
 * first. Only InnerException is followed, so the other exceptions inside an AggregateException are
 * not searched.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Extensions;

internal static class ExceptionExtensions
{
    public static bool IsSocketException(this Exception exception)
    {
        return exception.GetSocketException() is not null;
    }

    public static SocketException? GetSocketException(this Exception exception)
    {
        if (exception is SocketException socketException)
        {
            return socketException;
        }
        if (exception.InnerException is null)
        {
            return null;
        }
        return exception.InnerException.GetSocketException();
    }
}
