/*
 * Detects whether another copy of the agent is running by claiming a fixed loopback TCP port. The
 * first instance binds and listens, and a later one fails with AddressAlreadyInUse. The port stays
 * held until Dispose, so the object must live as long as the process.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Helpers;

internal class AppSingleInstanceHelper : IDisposable
{
    private const int RunningPort = 15_702;
    
    private readonly Socket _socket;
    private readonly IPEndPoint _endPoint;

    public AppSingleInstanceHelper()
    {
        _endPoint = new IPEndPoint(IPAddress.Loopback, RunningPort);
        _socket = new Socket(_endPoint.AddressFamily, SocketType.Stream,
            ProtocolType.Tcp);
    }

    public void Dispose()
    {
        _socket.Dispose();
    }

    public bool IsRunning()
    {
        try
        {
            _socket.Bind(_endPoint);
            _socket.Listen();
            return false;
        }
        catch (SocketException socketException) when (socketException.SocketErrorCode ==
                                                      SocketError.AddressAlreadyInUse)
        {
            return true;
        }
    }
}
