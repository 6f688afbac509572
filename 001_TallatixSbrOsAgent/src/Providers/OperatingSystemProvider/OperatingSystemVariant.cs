namespace Tallatix.Sbr.OsAgent.Providers.OperatingSystemProvider;

/// <summary>
/// Represents the operating system variant.
/// </summary>
internal enum OperatingSystemVariant
{
    /// <summary>
    /// Desktop.
    /// </summary>
    Desktop,

    /// <summary>
    /// Server.
    /// </summary>
    Server
}
