/*
 * Signals that guarded server calls have kept failing longer than the configured timeout.
 */
namespace Tallatix.Sbr.OsAgent.Services.Server;

internal class ServerUnavailableException : Exception
{
    public ServerUnavailableException()
    {
    }
}
