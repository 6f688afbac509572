/*
 * Seconds and nanoseconds of a native stat timestamp; sequential layout keeps the declared field
 * order when marshalled.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Tallatix.Sbr.OsAgent.Infrastructure.PlatformInvoke.Structs.Mac;

[StructLayout(LayoutKind.Sequential)]
internal struct StatTimeStamp
{
    public long Seconds;
    public long Nanoseconds;
}
