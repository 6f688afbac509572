using System.Collections.Concurrent;
using Tallatix.Sbr.OsAgent.Infrastructure.Exceptions;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions;
using Tallatix.Sbr.OsAgent.Services.Server;
using Tallatix.Sbr.OsServer.Models;
using ServerErrorCode = Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions.ErrorCode;

namespace Tallatix.Sbr.OsAgent.Providers.ErrorHandler;

/// <summary>
/// Keeps the last error of each object of one task. Flows call it in parallel, so the map is
/// concurrent. The task state carries each code with the number of objects that failed with it.
/// </summary>
internal class ErrorHandler : IErrorHandler
{
    private const int ErrorDiskFull = 0x70;
    private const int ErrorSharingViolation = 0x20;
    private const int ErrorLockViolation = 0x21;
    private const int UnixNoSpace = 28;

    private readonly ConcurrentDictionary<string, ErrorCode> _errors = new();

    public ErrorCode SetError(string objectId, Exception exception)
    {
        var errorCode = ToErrorCode(exception);
        SetError(objectId, errorCode);
        return errorCode;
    }

    public void SetError(string objectId, ErrorCode returnCode)
    {
        _errors[objectId] = returnCode;
    }

    public void ClearError(string objectId)
    {
        _errors.TryRemove(objectId, out _);
    }

    public List<TaskStateErrorCodeDTO> GetTaskStateErrorCodes()
    {
        return _errors.Values
            .GroupBy(errorCode => errorCode)
            .OrderBy(group => group.Key)
            .Select(group => new TaskStateErrorCodeDTO { Code = (int)group.Key, Count = group.Count() })
            .ToList();
    }

    /// <summary>
    /// An InterruptTaskException keeps its code; server errors map by their error code; an IO error
    /// maps by its HResult (disk full, file used by another process); anything else is OtherError.
    /// </summary>
    private static ErrorCode ToErrorCode(Exception exception)
    {
        switch (exception)
        {
            case InterruptTaskException interruptTaskException:
                return interruptTaskException.ErrorCode;
            case ServerUnavailableException:
                return ErrorCode.SystemServerUnavailable;
            case ServerException { ErrorResponse.ErrorCode: (int)ServerErrorCode.TASK_NOT_FOUND }:
                return ErrorCode.ServerTaskNotFound;
            case ServerException { ErrorResponse.ErrorCode: (int)ServerErrorCode.TASK_NOT_RUNNING }:
                return ErrorCode.ServerTaskNotRunning;
            case ServerException { ErrorResponse.ErrorCode: (int)ServerErrorCode.NO_SPACE_ON_STAGING }:
                return ErrorCode.ServerNoSpaceOnStagging;
            case IOException ioException:
                var code = ioException.HResult & 0xFFFF;
                if ((OperatingSystem.IsWindows() && code is ErrorDiskFull) || (!OperatingSystem.IsWindows() && code is UnixNoSpace))
                    return ErrorCode.SystemNoSpace;
                if (OperatingSystem.IsWindows() && code is ErrorSharingViolation or ErrorLockViolation)
                    return ErrorCode.SystemUsedByAnotherProcess;
                break;
        }

        return exception.IsSocketException() ? ErrorCode.SystemSocketError : ErrorCode.OtherError;
    }
}
