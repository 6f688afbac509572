using Tallatix.Sbr.OsServer.Models;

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

    /// <summary>
    /// The variant as the server names it: Desktop or Server; any other value throws.
    /// </summary>
    async Task<OperatingSystemVariantResult> GetOperatingSystemVariantAsync(CancellationToken cancellationToken)
    {
        return new OperatingSystemVariantResult(await GetSystemVariantAsync(cancellationToken) switch
        {
            OperatingSystemVariant.Desktop => OSVariant.Desktop,
            OperatingSystemVariant.Server => OSVariant.Server,
            var value => throw new ArgumentOutOfRangeException($"Incorrect value for '{nameof(OperatingSystemVariant)}' '{value}'")
        });
    }
}

internal record OperatingSystemVariantResult(OSVariant OsVariant);
