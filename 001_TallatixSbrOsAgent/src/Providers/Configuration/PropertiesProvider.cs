using System.Text.RegularExpressions;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;
using Tallatix.Sbr.OsAgent.Providers.Logger;

namespace Tallatix.Sbr.OsAgent.Providers.Configuration;

/// <summary>
/// Reads osagent.properties in the data folder: lines of the form "prefix.field=value". A missing
/// file or field keeps each setting's default.
/// </summary>
internal static class PropertiesProvider
{
    public static string Filename => Path.Combine(PathHelper.AppDataPath, "osagent.properties");

    public static LoggerConfig Log => LoggerConfig.ReadFromFile(ReadLines());

    public static HeartBeatProperties HeartBeat => HeartBeatProperties.ParseLines(ReadLines());

    private static string[] ReadLines() => File.Exists(Filename) ? File.ReadAllLines(Filename) : [];

    /// <summary>
    /// Finds "prefix.fieldName=value" (case is ignored) and converts the value to TValue; the first
    /// matching line wins. For example "osagent.logs.level=debug" gives LogLevel.DEBUG.
    /// </summary>
    public static bool TryGetValueForField<TOwner, TValue>(string prefix, string[] lines, string fieldName, out TValue val)
    {
        var searchText = $"{prefix}.{fieldName.ToLower()}";
        var regex = new Regex($"^{searchText.Replace(".", "\\.")}=(.*)$", RegexOptions.IgnoreCase);
        string? result = null;

        foreach (var line in lines)
        {
            var match = regex.Match(line);
            if (!match.Success)
                continue;

            result = match.Groups[1].Value.Trim();
            break;
        }

        if (result is null)
        {
            val = default!;
            return false;
        }

        val = (TValue)(typeof(TValue) switch
        {
            var s when typeof(Enum).IsAssignableFrom(s) => Enum.Parse(s, result, true),
            var s when typeof(long).IsAssignableFrom(s) => long.Parse(result),
            var s when typeof(int).IsAssignableFrom(s) => int.Parse(result),
            var s when typeof(bool).IsAssignableFrom(s) => bool.Parse(result),
            _ => throw new NotImplementedException($"Type '{typeof(TValue)}' of '{typeof(TOwner).Name}' is not implemented")
        });

        return true;
    }
}
