namespace Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions;

/// <summary>
/// Error body of the server: {"errorCode": 3012, "message": "..."}.
/// </summary>
internal record ErrorResponse(int? ErrorCode, string? Message);

/// <summary>
/// An error answer of the server, raised by ServerExceptionsDelegatingHandler.
/// </summary>
internal class ServerException(ErrorResponse errorResponse, int statusCode)
    : Exception($"Server error {errorResponse.ErrorCode} (HTTP {statusCode}): {errorResponse.Message}")
{
    public ErrorResponse ErrorResponse { get; } = errorResponse;
}

/// <summary>
/// The server expects an upload chunk from another position; Range holds "bytes=N-".
/// </summary>
internal class RangeException(System.Net.Http.Headers.RangeHeaderValue range)
    : Exception($"Server expects the upload from {range}")
{
    public System.Net.Http.Headers.RangeHeaderValue Range { get; } = range;
}

/// <summary>
/// The server answered 408 or 504.
/// </summary>
internal class ServerTimeoutException(string message) : Exception(message);
