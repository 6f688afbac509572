/*
 * Contract for obtaining a JSON web token; the caller supplies logging, configuration, the
 * reported OS variant and a delegate that sends HTTP requests.
 */
using Tallatix.Sbr.OsAgent.Providers.Configuration;
using Tallatix.Sbr.OsAgent.Providers.Logger;
using Microsoft.IdentityModel.JsonWebTokens;
using Tallatix.Sbr.OsServer.Models;

namespace Tallatix.Sbr.OsAgent.Services.RestClientService.Middleware
{
    internal interface ITokenManager
    {
        /// <summary>
        /// With this delegate the token request goes through whatever HTTP sending path the caller
        /// provides, instead of a client chosen inside the implementation.
        /// </summary>
        public delegate Task<HttpResponseMessage> HttpInvokerDelegate(HttpRequestMessage request, CancellationToken cancellationToken);
        public Task<JsonWebToken> GetTokenAsync(ILogger logger, IConfigurationProvider configuration, HttpInvokerDelegate httpInvoker, OSVariant osVariant, CancellationToken cancellationToken);
    }
}
