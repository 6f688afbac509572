/*
 * A Logger whose TaskGuid property is fixed to "APP".
 */
namespace Tallatix.Sbr.OsAgent.Providers.Logger;

internal class AppLogger : Logger
{
    public AppLogger() : base("APP")
    {
    }
}
