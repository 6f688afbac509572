namespace Tallatix.Sbr.OsAgent.Providers.Hash;

/// <summary>
/// Checksum calculator.
/// </summary>
internal interface IChecksumCalculator
{
    /// <summary>
    /// Calculates checksum of the given stream.
    /// </summary>
    /// <param name="stream">Stream.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Calculated checksum value.</returns>
    public Task<string> CalculateAsync(Stream stream, CancellationToken cancellationToken);
}
