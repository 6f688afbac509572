/*
 * Computes a BLAKE3 digest of the stream from its current position to the end and returns it as
 * lowercase hex without separators, e.g. bytes 0xAB 0x01 give "ab01".
 */
using Blake3;

namespace Tallatix.Sbr.OsAgent.Providers.Hash;

internal class Blake3ChecksumCalculator : IChecksumCalculator
{
    public async Task<string> CalculateAsync(Stream stream, CancellationToken cancellationToken)
    {
        using var hashAlgorithm = new Blake3HashAlgorithm();

        var blake3Hash = await hashAlgorithm.ComputeHashAsync(stream, cancellationToken);
        return BitConverter.ToString(blake3Hash).Replace("-", string.Empty).ToLower();
    }
}
