using Microsoft.Kiota.Abstractions;

namespace Tallatix.Sbr.OsAgent.Services.RestClientService.Extensions;

/// <summary>
/// Per-request timeout, applied by TimeoutDelegatingHandler (the HttpClient itself never times out).
/// </summary>
internal class TimeoutRequestOption : IRequestOption
{
    public TimeSpan Timeout { get; }

    public TimeoutRequestOption(TimeSpan timeout)
    {
        Timeout = timeout;
    }
}

internal static class RequestOptionExtensions
{
    public static void SetTimeout(this IList<IRequestOption> options, TimeSpan timeout)
    {
        options.Add(new TimeoutRequestOption(timeout));
    }
}
