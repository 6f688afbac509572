using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Tallatix.Sbr.OsAgent.Providers.OperatingSystemProvider;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Models;

namespace Tallatix.Sbr.OsAgent.Services.RestClientService.Middleware;

/// <summary>
/// Turns error answers into exceptions: 416 with a "Range: bytes=N-" header into RangeException
/// (the upload resumes at N), 408 and 504 into ServerTimeoutException, and any other 4xx/5xx with
/// the body {"errorCode": …, "message": …} into ServerException.
/// </summary>
internal class ServerExceptionsDelegatingHandler : DelegatingHandler
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);

    private readonly ILogger _logger;

    public ServerExceptionsDelegatingHandler(
        ILogger logger,
        IConfigurationProvider configuration,
        IOperatingSystemProvider osProvider,
        ITokenManager tokenManager)
    {
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        using (response)
        {
            if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable
                && response.Headers.TryGetValues(HeaderNames.Range, out var range))
            {
                throw new RangeException(RangeHeaderValue.Parse(range.First()));
            }

            if (response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout)
            {
                throw new ServerTimeoutException($"Server timeout {(int)response.StatusCode} for '{request.RequestUri}'");
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            ErrorResponse? errorResponse = null;
            try
            {
                errorResponse = JsonSerializer.Deserialize<ErrorResponse>(body, SerializerOptions);
            }
            catch (JsonException)
            {
            }

            errorResponse ??= new ErrorResponse(null, string.IsNullOrEmpty(body) ? response.ReasonPhrase : body);
            _logger.Debug(nameof(ServerExceptionsDelegatingHandler), nameof(SendAsync),
                "Server answered {StatusCode} for '{Uri}': {ErrorCode} {Message}", (int)response.StatusCode,
                request.RequestUri, errorResponse.ErrorCode, errorResponse.Message);
            throw new ServerException(errorResponse, (int)response.StatusCode);
        }
    }
}
