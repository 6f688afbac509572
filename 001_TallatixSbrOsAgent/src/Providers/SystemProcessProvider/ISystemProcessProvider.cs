using Tallatix.Sbr.OsAgent.Providers.SystemProcessProvider.Models;

namespace Tallatix.Sbr.OsAgent.Providers.SystemProcessProvider;

/// <summary>
/// Provides access to the system processes.
/// </summary>
internal interface ISystemProcessProvider
{
    /// <summary>
    /// Gets information about block devices from the operating system using 'lsblk' tool.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Output from 'lsblk' tool.</returns>
    Task<BlockDevicesOutput> GetBlockDevicesLinuxAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Gets information about disks from the operating system using 'df' tool.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Output from 'df' tool.</returns>
    Task<List<DiskFreeOutput>> GetDiskFreeLinuxAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Gets information about mount filesystems from 'findmnt' tool.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Output from 'findmnt' tool.</returns>
    Task<FindmntOutput> GetMountInformations(CancellationToken cancellationToken);
}
