/*
 * Builds heartbeat settings from configuration text lines. The interval starts at one minute and
 * is replaced only when the prefixed minutes field is found.
 */
namespace Tallatix.Sbr.OsAgent.Providers.Configuration;

internal sealed class HeartBeatProperties
{
    private const string ParameterPrefix = "osagent.heartbeat";

    private const string HeartBeatMinField = "heartbeatIntervalMin";

    public TimeSpan HeartbeatInterval { get; set; } = TimeSpan.FromMinutes(1);

    private HeartBeatProperties()
    { }

    public static HeartBeatProperties ParseLines(string[] lines)
    {
        var properties = new HeartBeatProperties();

        if (lines == null)
        {
            return properties;
        }

        // A found value of 5 becomes a five-minute interval. If the lookup fails, the one-minute
        // default stays.
        if (PropertiesProvider.TryGetValueForField<HeartBeatProperties, int>(
            ParameterPrefix, lines, HeartBeatMinField, out var minutes))
        {
            properties.HeartbeatInterval = TimeSpan.FromMinutes(minutes);
        }

        return properties;
    }
}
