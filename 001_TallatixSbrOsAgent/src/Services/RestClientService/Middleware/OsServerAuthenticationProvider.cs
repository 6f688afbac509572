/*
 * Connects the OS server token provider to Kiota's bearer authentication, which asks it for a
 * token for each request.
 */
using System.Net.Http;
using Microsoft.Kiota.Abstractions.Authentication;
using Tallatix.Sbr.OsAgent.Providers.OperatingSystemProvider;

namespace Tallatix.Sbr.OsAgent.Services.RestClientService.Middleware;

internal class OsServerAuthenticationProvider : BaseBearerTokenAuthenticationProvider
{
    public OsServerAuthenticationProvider(
        Providers.Logger.ILogger logger,
        Providers.Configuration.IConfigurationProvider configuration,
        HttpClient httpClient,
        IOperatingSystemProvider osProvider,
        ITokenManager tokenManager) :
        base(new OsServerAccessTokenProvider(logger, configuration, httpClient, osProvider, tokenManager))
    {
    }
}
