/*
 * Gets a JWT for the agent by posting its credentials to the server's login endpoint, then reuses
 * it until it is within two minutes of expiry. GetTokenAsync runs under a semaphore and fetches a
 * token when none is held or the held one is near expiry. The fetch runs in a retry loop with
 * exponential waits, but OS variant errors from the server are rethrown at once.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Tallatix.Sbr.OsAgent.Services.RestClientService.Exceptions;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.RestClientService.Middleware;

internal class OsServerTokenManager : ITokenManager
{
    /// <summary>
    /// Tokens count as expired this long before ValidTo, so they are replaced before they can lapse
    /// mid-request. For example, with ValidTo at 10:00 and the time now 9:58:30, the token is
    /// invalid.
    /// </summary>
    private static readonly TimeSpan ExpirationOverlapPeriod = TimeSpan.FromMinutes(2);

    private readonly int _maxRetryRequestCount;
    /// <summary>
    /// The wait after attempt n is this value raised to the power n, in seconds.
    /// </summary>
    private readonly double _retrySleepIntervalSec;
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// Shared by every caller of this instance, and set only while _semaphore is held.
    /// </summary>
    private JsonWebToken? _jsonWebToken;

    public OsServerTokenManager(int maxRetryRequestCount = 5, double retrySleepIntervalSec = 2.0)
    {
        _maxRetryRequestCount = maxRetryRequestCount;
        _retrySleepIntervalSec = retrySleepIntervalSec;
    }

    public async Task<JsonWebToken> GetTokenAsync(
        Providers.Logger.ILogger logger,
        Providers.Configuration.IConfigurationProvider configuration,
        ITokenManager.HttpInvokerDelegate httpInvoker,
        OSVariant osVariant,
        CancellationToken cancellationToken)
    {
        await _semaphore.WaitAsync(cancellationToken);

        try
        {
            if (_jsonWebToken is null)
            {
                logger.Debug(nameof(OsServerTokenManager), nameof(GetTokenAsync),
                    "Agent is not authorized, getting token.");
                _jsonWebToken = await GetTokenFromServerWithRetriesAsync(configuration, logger, httpInvoker, osVariant,
                    cancellationToken);
                logger.Debug(
                    nameof(OsServerTokenManager), nameof(GetTokenAsync),
                    "Get first token. Valid to {ValidTo}.", _jsonWebToken.ValidTo);
            }

            // A token fetched just above also goes through this check, so one that already expires
            // within the overlap period causes an immediate second fetch.
            if (!IsTokenValid)
            {
                logger.Debug(nameof(OsServerTokenManager), nameof(GetTokenAsync),
                    "Token is not valid. Getting a new token");
                _jsonWebToken = await GetTokenFromServerWithRetriesAsync(configuration, logger, httpInvoker, osVariant,
                    cancellationToken);
                logger.Debug(
                    nameof(OsServerTokenManager), nameof(GetTokenAsync),
                    "Get next token. Valid to {ValidTo}.", _jsonWebToken.ValidTo);
            }

            return _jsonWebToken;
        }
        catch (ServerException e) when (e.ErrorResponse.ErrorCode is (int)ErrorCode.OsVariantNotConfigured
                                            or (int)ErrorCode.OsVariantMismatch)
        {
            throw;
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Only reached after _jsonWebToken has been set, hence the null-forgiving operator. ValidTo is
    /// in UTC, like the time it is compared with.
    /// </summary>
    private bool IsTokenValid => _jsonWebToken!.ValidTo > DateTime.UtcNow.Add(ExpirationOverlapPeriod);

    private async Task<JsonWebToken> GetTokenFromServerWithRetriesAsync(
        Providers.Configuration.IConfigurationProvider configuration,
        Providers.Logger.ILogger logger,
        ITokenManager.HttpInvokerDelegate httpInvoke,
        OSVariant osVariant,
        CancellationToken cancellationToken)
    {
        var retryCount = 0;
        while (true)
        {
            retryCount++;
            try
            {
                return await GetTokenFromServerAsync(configuration, httpInvoke, osVariant, cancellationToken);
            }
            catch (ServerException e) when (e.ErrorResponse.ErrorCode is (int)ErrorCode.OsVariantNotConfigured
                                                or (int)ErrorCode.OsVariantMismatch)
            {
                throw;
            }
            catch (Exception e)
            {
                // retryCount counts attempts, the first included, so with the default of 5 the
                // fifth failure is rethrown. A value of 1 or less allows a single attempt.
                if (retryCount >= _maxRetryRequestCount)
                {
                    throw;
                }

                // With the default base of 2.0, the waits after attempts 1 to 4 are 2, 4, 8 and 16
                // seconds.
                var waitTime = TimeSpan.FromSeconds(Math.Pow(_retrySleepIntervalSec, retryCount));
                logger.Error(nameof(OsServerTokenManager), nameof(GetTokenFromServerWithRetriesAsync), e,
                    "Can't get token. Waiting for {waitTime}. Retry #{retryCount}/{MaxRetryRequestCount}",
                    waitTime, retryCount, _maxRetryRequestCount);
                // Failures such as a non-success status or a cancelled request land here. On
                // cancellation this delay throws at once, which ends the loop.
                await Task.Delay(waitTime, cancellationToken);
            }
        }
    }

    private static async Task<JsonWebToken> GetTokenFromServerAsync(
        Providers.Configuration.IConfigurationProvider configuration, ITokenManager.HttpInvokerDelegate httpInvoke, OSVariant osVariant,
        CancellationToken cancellationToken)
    {
        var request = CreateAuthRequest(configuration, osVariant);
        var response = await httpInvoke(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // If the token string is malformed, the JsonWebToken constructor throws, and the retry
        // loop treats that like any other failure.
        var token = JsonConvert.DeserializeObject<LoginResponse>(body)!.Token;
        return new JsonWebToken(token);
    }

    /// <summary>
    /// Called once per attempt, because an HttpRequestMessage that has been sent cannot be sent
    /// again. It posts to ServerAddress plus /auth/login, with the agent's credentials, OS version,
    /// assembly version (null if none) and variant.
    /// </summary>
    private static HttpRequestMessage CreateAuthRequest(Providers.Configuration.IConfigurationProvider configurationProvider, OSVariant osVariant)
    {
        var agentGuid = configurationProvider.AgentGuid;
        var agentSecret = configurationProvider.AgentSecret;
        return new HttpRequestMessage
        {
            Content = JsonContent.Create(new LoginRequest
            {
                AgentGuid = agentGuid,
                AgentSecret = agentSecret,
                OsVersion = Infrastructure.Helpers.PlatformInformationHelper.GetVersion(),
                AgentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                OsVariant = osVariant
            }),
            Method = HttpMethod.Post,
            RequestUri = new Uri($"{configurationProvider.ServerAddress}/auth/login")
        };
    }
}
