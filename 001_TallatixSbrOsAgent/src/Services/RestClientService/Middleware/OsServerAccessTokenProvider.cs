/*
 * Supplies bearer tokens for outgoing requests. Each call gets the OS variant, caches it, then
 * asks the token manager for a token, passing this HttpClient's SendAsync so that login requests
 * go through the same client. A semaphore lets only one call at a time run the variant lookup and
 * the token request.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.Kiota.Abstractions.Authentication;
using Tallatix.Sbr.OsAgent.Providers.OperatingSystemProvider;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.RestClientService.Middleware;

internal class OsServerAccessTokenProvider : IAccessTokenProvider
{
    private readonly Providers.Configuration.IConfigurationProvider _configuration;
    private readonly HttpClient _httpClient;

    private readonly Providers.Logger.ILogger _logger;
    private readonly IOperatingSystemProvider _osProvider;
    /// <summary>
    /// Held across both awaits and released in finally, so a failure or cancellation does not block
    /// later callers.
    /// </summary>
    private readonly SemaphoreSlim _loginSemaphore = new(1, 1);

    private readonly ITokenManager _tokenManager;
    private OSVariant? _osVariant;

    public OsServerAccessTokenProvider(
        Providers.Logger.ILogger logger,
        Providers.Configuration.IConfigurationProvider configuration,
        HttpClient httpClient,
        IOperatingSystemProvider osProvider,
        ITokenManager tokenManager)
    {
        _logger = logger;
        _configuration = configuration;
        _httpClient = httpClient;
        _osProvider = osProvider;
        _tokenManager = tokenManager;
    }

    public async Task<string> GetAuthorizationTokenAsync(Uri uri,
        Dictionary<string, object>? additionalAuthenticationContext = null,
        CancellationToken cancellationToken = default)
    {
        await _loginSemaphore.WaitAsync(cancellationToken);
        try
        {
            // If the lookup throws, the field stays null and the next call tries again. After one
            // success, the variant is never looked up again.
            _osVariant ??= (await _osProvider.GetOperatingSystemVariantAsync(cancellationToken)).OsVariant;

            var jsonWebToken = await _tokenManager.GetTokenAsync(
                _logger,
                _configuration,
                _httpClient.SendAsync,
                _osVariant!.Value,
                cancellationToken);
            // The compact encoded string, which the base bearer provider places in the
            // Authorization header.
            return jsonWebToken.EncodedToken;
        }
        finally
        {
            _loginSemaphore.Release();
        }
    }

    public AllowedHostsValidator AllowedHostsValidator
    {
        get { throw new NotImplementedException("AllowedHostsValidator is not implemented"); }
    }
}
