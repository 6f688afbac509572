using Microsoft.Kiota.Http.HttpClientLibrary.Extensions;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Extensions;

namespace Tallatix.Sbr.OsAgent.Services.RestClientService.Middleware;

/// <summary>
/// Applies the timeout set with SetTimeout. A request that runs out of time fails, like
/// HttpClient.Timeout, with an OperationCanceledException whose inner exception is a
/// TimeoutException; a request without the option never times out.
/// </summary>
internal class TimeoutDelegatingHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var option = request.GetRequestOption<TimeoutRequestOption>();
        if (option is null)
        {
            return await base.SendAsync(request, cancellationToken);
        }

        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(option.Timeout);
        try
        {
            return await base.SendAsync(request, timeoutSource.Token);
        }
        catch (OperationCanceledException e) when (!cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException($"The request was canceled after {option.Timeout}",
                new TimeoutException(e.Message, e));
        }
    }
}
