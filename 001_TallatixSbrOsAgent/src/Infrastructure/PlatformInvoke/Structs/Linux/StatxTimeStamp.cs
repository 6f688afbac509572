using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs.Linux;

/// <summary>
/// Field order and types must match the native statx timestamp layout.
/// </summary>
internal struct StatxTimeStamp
{
    /// <summary>
    /// Gets the seconds.
    /// </summary>
    public long Seconds;

    /// <summary>
    /// Gets the nanoseconds.
    /// </summary>
    public uint Nanoseconds;
}
