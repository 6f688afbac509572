namespace Tallatix.Sbr.OsAgent.Providers.ErrorHandler;

/// <summary>
/// Error codes of a task, sent to the server in the final task state. Grouped by hundreds:
/// configuration, system, server.
/// </summary>
public enum ErrorCode
{
    OtherError = 1,

    ConfigurationScanningPermissionDenied = 100,
    ConfigurationScanningUnknownError = 101,
    ConfigurationNoFullDiskAccess = 102,

    SystemServerUnavailable = 200,
    SystemNoSpace = 201,
    SystemUsedByAnotherProcess = 202,
    SystemSocketError = 203,

    ServerTaskNotFound = 300,
    ServerTaskNotRunning = 301,
    ServerNoSpaceOnStagging = 302,
    ServerParentNotFound = 303,
}
