/*
 * Read view of the agent settings used by the rest of the program; registration details and the
 * server certificate are the only values it lets callers change, and ConfigurationProvider saves
 * each such change to its file at once.
 */
namespace Tallatix.Sbr.OsAgent.Providers;

public interface IConfigurationProvider
{
    string ServerAddress { get; }
    string AgentGuid { get; }
    string AgentSecret { get; }
    string Name { get; }
    bool IsRegistered { get; }
    int ConcurrentTaskCount { get; } 
    int BatchCount { get; }
    int PageSize { get; }
    TimeSpan SendProgressInterval { get; }
    TimeSpan SendHeartBeatInterval { get; }
    byte[] ServerCertificate { get; }
    bool IsServerCertificateSet { get; }
    int RetryCount { get; }
    
    void SetAgentCredentials(string serverAddress, string agentGuid, string agentSecret, string name);
    void SetServerCertificate(byte[] serverCertificate);
}
