namespace Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions;

/// <summary>
/// Error body of the server: {"errorCode": 3012, "message": "..."}.
/// </summary>
internal record ErrorResponse(int? ErrorCode, string? Message);

/// <summary>
/// An error answer of the server, raised by ServerExceptionsDelegatingHandler.
/// </summary>
internal class ServerException : Exception
{
    public ErrorResponse ErrorResponse { get; }

    public ServerException(ErrorResponse errorResponse, int statusCode)
        : base($"Server error {errorResponse.ErrorCode} (HTTP {statusCode}): {errorResponse.Message}")
    {
        ErrorResponse = errorResponse;
    }
}

/// <summary>
/// The server expects an upload chunk from another position; Range holds "bytes=N-".
/// </summary>
internal class RangeException : Exception
{
    public System.Net.Http.Headers.RangeHeaderValue Range { get; }

    public RangeException(System.Net.Http.Headers.RangeHeaderValue range)
        : base($"Server expects the upload from {range}")
    {
        Range = range;
    }
}

/// <summary>
/// The server answered 408 or 504.
/// </summary>
internal class ServerTimeoutException : Exception
{
    public ServerTimeoutException(string message) : base(message)
    {
    }
}
