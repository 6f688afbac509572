namespace Tallatix.Sbr.OsAgent.Providers.Configuration;

/// <summary>
/// Provides access to the configuration of the agent.
/// </summary>
public interface IConfigurationProvider
{
    /// <summary>
    /// Gets the server address.
    /// </summary>
    string ServerAddress { get; }

    /// <summary>
    /// Gets the agent's guid. It is provided by the server during registration.
    /// </summary>
    string AgentGuid { get; }

    /// <summary>
    /// Gets the agent's secret. It is provided by the server during registration.
    /// </summary>
    string AgentSecret { get; }

    /// <summary>
    /// Gets the name of the agent.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets a value indicating whether the agent is registered with the server.
    /// </summary>
    bool IsRegistered { get; }

    /// <summary>
    /// Gets the number of concurrent tasks that the agent can run.
    /// </summary>
    int ConcurrentTaskCount { get; }

    /// <summary>
    /// Gets the number of files that the agent can process in a single batch.
    /// </summary>
    int BatchCount { get; }

    /// <summary>
    /// Gets the page size of the files that the agent can process in a single batch.
    /// This property is used by plugins that support paging.
    /// </summary>
    int PageSize { get; }

    /// <summary>
    /// Gets the interval for sending progress information.
    /// </summary>
    TimeSpan SendProgressInterval { get; }

    /// <summary>
    /// Gets the interval for sending heart beat information.
    /// </summary>
    TimeSpan SendHeartBeatInterval { get; }

    /// <summary>
    /// Gets server certificate. Used to verify server API.
    /// </summary>
    byte[] ServerCertificate { get; }

    /// <summary>
    /// Gets a value indicating whether a server certificate has been set.
    /// </summary>
    bool IsServerCertificateSet { get; }

    /// <summary>
    /// Gets the number of retries for API calls.
    /// </summary>
    int RetryCount { get; }

    /// <summary>
    /// Gets the timeout for API calls.
    /// </summary>
    TimeSpan ServerTimeout { get; }

    /// <summary>
    /// Gets the time span that should be used to wait for at the end of backup job.
    /// </summary>
    TimeSpan WaitingTimeSpan { get; }

    /// <summary>
    /// Gets the time span that should be used to wait for when the staging is full.
    /// </summary>
    public TimeSpan NoSpaceOnStagingWaitTime { get; }

    /// <summary>
    /// Set agent guid and secret after agent has been registered.
    /// </summary>
    /// <param name="serverAddress">Server address.</param>
    /// <param name="agentGuid">Agent's guid.</param>
    /// <param name="agentSecret">Agent's secret.</param>
    /// <param name="name">Name of the machine that the agent is running on.</param>
    void SetAgentCredentials(string serverAddress, string agentGuid, string agentSecret, string name);

    /// <summary>
    /// Sets the server certificate.
    /// </summary>
    /// <param name="serverCertificate">Server certificate.</param>
    void SetServerCertificate(byte[] serverCertificate);

    /// <summary>
    /// Deletes the configuration if nothing was set in it.
    /// </summary>
    void DeleteEmptyConfiguration();
}
