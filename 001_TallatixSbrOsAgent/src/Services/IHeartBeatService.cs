using Tallatix.Sbr.OsAgent.Services.RestClientService;

namespace Tallatix.Sbr.OsAgent.Services;

/// <summary>
/// Interface for the service that sends a heartbeat to the server.
/// </summary>
internal interface IHeartBeatService
{
    /// <summary>
    /// Should be called after the registration in order to update rest client in the service.
    /// </summary>
    /// <param name="restClient">Rest client.</param>
    void Initialize(IRestClient restClient);

    /// <summary>
    /// Starts to send the server heart beat.
    /// </summary>
    void Start();

    /// <summary>
    /// Sends the last heartbeat and stops the service.
    /// </summary>
    /// <returns>The task.</returns>
    Task StopAsync();
}
