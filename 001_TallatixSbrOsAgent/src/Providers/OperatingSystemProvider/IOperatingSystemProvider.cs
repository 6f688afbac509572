namespace Tallatix.Sbr.OsAgent.Providers.OperatingSystemProvider;

/// <summary>
/// Provides access to the operating system.
/// </summary>
internal interface IOperatingSystemProvider
{
    /// <summary>
    /// Gets the system variant.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>System variant.</returns>
    Task<OperatingSystemVariant> GetSystemVariantAsync(CancellationToken cancellationToken);
}
