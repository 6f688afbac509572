/*
 * Holds the agent's settings and its registration with the server, and keeps them in one
 * AES-encrypted file. Load and Save share one file layout: the IV in clear at the start, then the
 * encrypted UTF-8 JSON of the members marked JsonProperty. Each setter changes the instance and
 * then calls Save, which rewrites the whole file, so a certificate and credentials set by separate
 * calls end up in the same file. Members without JsonProperty are not stored and keep their
 * initializer values.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;

namespace Tallatix.Sbr.OsAgent.Providers.Configuration;

/// <summary>
/// With OptIn serialization only members marked JsonProperty are read from or written to the file;
/// the computed IsServerCertificateSet and IsRegistered are left out.
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
internal class ConfigurationProvider : IConfigurationProvider
{
    /// <summary>
    /// GetAes turns this into the AES key through its UTF-8 bytes, so it must stay 32 bytes long to
    /// fit the 256-bit key size, and changing it leaves files written with the old key unreadable
    /// by Load.
    /// </summary>
    private const string Key = "REPLACE_WITH_32_CHARACTER_KEY_00";
    [JsonProperty]
    public string ServerAddress { get; set; }
    [JsonProperty]
    public string AgentGuid { get; private set; }
    [JsonProperty]
    public string AgentSecret { get; private set; }
    [JsonProperty]
    public byte[] ServerCertificate { get; private set; }
    public bool IsServerCertificateSet => ServerCertificate is not null;
    /// <summary>
    /// Both the GUID and the secret must be non-empty; DeleteEmptyConfiguration relies on this to
    /// decide whether a saved file holds a registration.
    /// </summary>
    public bool IsRegistered => !string.IsNullOrEmpty(AgentGuid) && !string.IsNullOrEmpty(AgentSecret);

    [JsonProperty]
    public string Name { get; private set; } = Dns.GetHostName();
    [JsonProperty]
    public int ConcurrentTaskCount { get; private set; } = 5;
    [JsonProperty]
    public int BatchCount { get; } = 10;
    [JsonProperty]
    public int PageSize { get; } = 100;
    [JsonProperty]
    public TimeSpan SendProgressInterval { get; } = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Not marked JsonProperty, so this value and the ones below it never reach the file and keep
    /// these defaults.
    /// </summary>
    public TimeSpan SendHeartBeatInterval { get; } = TimeSpan.FromMinutes(1);
    public int RetryCount { get; } = 5;
    public TimeSpan ServerTimeout { get; } = TimeSpan.FromMinutes(10);
    public TimeSpan WaitingTimeSpan { get; } = TimeSpan.FromSeconds(5);
    public TimeSpan NoSpaceOnStagingWaitTime { get; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Returns a fresh, unregistered instance with defaults when no file exists; otherwise reads
    /// the IV that Save wrote at the start of the file, decrypts the rest with the fixed key, and
    /// deserializes the JSON.
    /// </summary>
    public static ConfigurationProvider Load()
    {
        var path = GetFilename();
        if (!File.Exists(path))
            return new ConfigurationProvider();

        using var aes = GetAes();
        using var fileStream = File.OpenRead(path);
        // An AES IV is one 16-byte block; the random IV from GetAes is used only for that length,
        // and the IV actually used comes from the file.
        var iv = new byte[aes.IV.Length];
        fileStream.Read(iv, 0, aes.IV.Length);
        using var cryptoStream = new CryptoStream(fileStream, aes.CreateDecryptor(aes.Key, iv), CryptoStreamMode.Read);
        using var memoryStream = new MemoryStream();
        cryptoStream.CopyTo(memoryStream);

        var content = Encoding.UTF8.GetString(memoryStream.ToArray());
        // Content that deserializes to null, such as the JSON literal null, raises an error
        // instead of returning null.
        return JsonConvert.DeserializeObject<ConfigurationProvider>(content) ?? throw new InvalidOperationException("Can't deserialize configuration");
    }

    internal static string GetFilename()
    {
        // The file is named after the running assembly; an assembly named Agent, for example,
        // gives Agent.cfg on Windows and .Agent.cfg elsewhere.
        var assemblyName = Assembly.GetExecutingAssembly().GetName().Name ?? throw new InvalidOperationException("Can't get assembly name");
        // Hidden by a leading dot outside Windows (see ApplicationMigration.HideFiles).
        return Path.Combine(PathHelper.AppDataPath, OperatingSystem.IsWindows() ? $"{assemblyName}.cfg" : $".{assemblyName}.cfg");
    }

    /// <summary>
    /// Removes a configuration that holds no registration, such as the one written by
    /// SetServerCertificate during a registration that failed.
    /// </summary>
    public void DeleteEmptyConfiguration()
    {
        // Load reads the file on disk, not this instance, so the check reflects what was last
        // saved; a missing file yields an unregistered default, and File.Exists then skips the
        // delete.
        var path = GetFilename();
        if (!Load().IsRegistered && File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// All four values are set before the single Save, which also writes any certificate stored
    /// earlier.
    /// </summary>
    public void SetAgentCredentials(string serverAddress, string agentGuid, string agentSecret, string name)
    {
        ServerAddress = serverAddress;
        AgentGuid = agentGuid;
        AgentSecret = agentSecret;
        Name = name;
        Save();
    }

    public void SetServerCertificate(byte[] serverCertificate)
    {
        // A null certificate is rejected before any state changes, so nothing is written.
        ArgumentNullException.ThrowIfNull(serverCertificate);
        ServerCertificate = serverCertificate;
        Save();
    }
    
    /// <summary>
    /// Serializes this instance and replaces the file: FileMode.Create truncates any old content,
    /// the IV goes first in clear, and the encrypted JSON follows.
    /// </summary>
    private void Save()
    {
        var path = GetFilename();
        var data = JsonConvert.SerializeObject(this);
        using var plainMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(data));
        using var aes = GetAes();
        // Each GetAes call creates a new random IV, so every save encrypts with a fresh IV that
        // Load later reads back from the file.
        var iv = aes.IV;
        using var fileStream = File.Open(path, FileMode.Create);
        fileStream.Write(iv, 0, iv.Length);
        // CreateEncryptor without arguments uses aes.Key and the IV just written. The using
        // declarations dispose in reverse order, so the crypto stream flushes its final padded
        // block before the file stream closes.
        using var cryptoStream = new CryptoStream(fileStream, aes.CreateEncryptor(), CryptoStreamMode.Write);
        plainMemoryStream.WriteTo(cryptoStream);
    }

    /// <summary>
    /// KeySize is set before Key; the Key setter throws if the byte count is not a valid AES key
    /// length. The caller owns and disposes the returned object.
    /// </summary>
    private static Aes GetAes()
    {
        var aes = Aes.Create();
        aes.KeySize = 256;
        aes.Key = Encoding.UTF8.GetBytes(Key);
        return aes;
    }
}
