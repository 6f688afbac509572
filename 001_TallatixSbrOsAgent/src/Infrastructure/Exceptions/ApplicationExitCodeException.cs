/*
 * Pairs an integer exit code with a message. The constructor is private, so the only instances are
 * the six factory members, which carry codes 1 through 6.
 */
using System;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Exceptions;

class ApplicationExitCodeException : Exception
{
    public int ExitCode { get; private set; }

    public string Message { get; private set; }

    /// <summary>
    /// This is the only case with a null Message.
    /// </summary>
    public static ApplicationExitCodeException ArgumentParser => new ApplicationExitCodeException(1, null);

    public static ApplicationExitCodeException ServiceIsRunning(string serviceName) => new ApplicationExitCodeException(2, $"Service '{serviceName}' is already running");

    public static ApplicationExitCodeException RegisterCantConnect(string serverAddress) => new ApplicationExitCodeException(3, $"Can't connect to server {serverAddress}");

    public static ApplicationExitCodeException RegisterIncorrectCredentials => new ApplicationExitCodeException(4, "Incorrect credentials");

    /// <summary>
    /// Unlike the members above, which build a new instance on each access, these two are static
    /// fields, so every use shares one instance.
    /// </summary>
    public static ApplicationExitCodeException RegisterIncorrectUrl = new ApplicationExitCodeException(5, "Incorrect address");

    public static ApplicationExitCodeException MissingFullDiskAccess = new ApplicationExitCodeException(6, "Missing full disk access");

    private ApplicationExitCodeException(int exitCode, string message)
    {
        ExitCode = exitCode;
        Message = message;
    }
}
