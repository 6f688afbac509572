namespace Tallatix.Sbr.OsAgent.Services.RestClientService.Models;

/// <summary>
/// Connection settings of a RestClient: the server certificate is pinned on first use whatever its
/// chain says, and requests follow the system proxy (HTTPS_PROXY and the like).
/// </summary>
internal record RestClientConfiguration(bool AcceptInvalidCertificate, bool ProxyEnabled, bool AuthenticationRequired);
