using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Providers.ErrorHandler;

/// <summary>
/// Interface for error handling.
/// </summary>
internal interface IErrorHandler
{
    /// <summary>
    /// Sets the task state for the given object in case of the error.
    /// </summary>
    /// <param name="objectId">Object identifier.</param>
    /// <param name="exception">Exception.</param>
    /// <returns>Error Code.</returns>
    ErrorCode SetError(string objectId, Exception exception);

    /// <summary>
    /// Sets the task state for the given object in case of the error.
    /// </summary>
    /// <param name="objectId">Object identifier.</param>
    /// <param name="returnCode">Return code.</param>
    void SetError(string objectId, ErrorCode returnCode);

    /// <summary>
    /// Removes the error from the task.
    /// It is used when we retry the transfer.
    /// </summary>
    /// <param name="objectId">Object identifier.</param>
    void ClearError(string objectId);

    /// <summary>
    /// Gets the task state error codes.
    /// </summary>
    /// <returns>Task state error codes.</returns>
    List<TaskStateErrorCodeDTO> GetTaskStateErrorCodes();
}
