/*
 * Records that System.Text.Json deserializes: block devices, each with nested child devices; disk
 * size and usage per mount; and mount targets keyed by UUID.
 */
using System.Text.Json.Serialization;

namespace Tallatix.Sbr.OsAgent.Providers.SystemProcessProvider.Models;

internal record BlockDevicesOutput(List<BlockDevice> BlockDevices);

internal record BlockDevice(string Name, string FsType, string Uuid, string Mountpoint, List<BlockDevice> Children);

internal record DiskFreeOutput(string Mount, ulong Size, ulong Used);

internal record FindmntOutput(List<MountInformation> Filesystems);

internal record MountInformation(string UUID, string Target);
