using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Serilog.Events;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;

namespace Tallatix.Sbr.OsAgent.Providers.Logger;

internal sealed class LoggerConfig
{
    private const string ParameterPrefix = "osagent.logs";
    public string Path => OperatingSystem.IsWindows() ? global::System.IO.Path.Combine(PathHelper.AppDataPath, "logs") : global::System.IO.Path.Combine("../logs/osagent");
    private int FileSizeLimitMB { get; set; } = 100;
    public long FileSizeLimit => FileSizeLimitMB * 1024L * 1024;
    public int? FileCount { get; private set; }
    private LogLevel Level { get; set; } = LogLevel.INFO;
    public LogEventLevel SerilogLevel => Level switch
    {
        LogLevel.TRACE => LogEventLevel.Verbose,
        LogLevel.DEBUG => LogEventLevel.Debug,
        LogLevel.INFO => LogEventLevel.Information,
        LogLevel.WARN => LogEventLevel.Warning,
        LogLevel.ERROR => LogEventLevel.Error,
        LogLevel.FATAL => LogEventLevel.Fatal,
        _ => throw new ArgumentOutOfRangeException($"Level '{Level}' is not supported")
    };

    public enum LogLevel
    {
        TRACE,
        DEBUG,
        INFO,
        WARN,
        ERROR,
        FATAL
    }

    private LoggerConfig()
    {
    }

    public static LoggerConfig ReadFromFile()
    {
        var result = new LoggerConfig();
        var filename = GetFilename();
        if (!File.Exists(filename))
            return result;

        var lines = File.ReadAllLines(filename);

        if (TryGetValueForField(lines, s => s.FileSizeLimitMB, out var val))
            result.FileSizeLimitMB = val;
        if (TryGetValueForField(lines, s => s.FileCount, out var val2))
            result.FileCount = val2 == 0 ? null : val2;
        if(TryGetValueForField(lines, s => s.Level, out var val3))
            result.Level = val3;

        return result;
    }

    private static string GetFilename() => global::System.IO.Path.Combine(PathHelper.AppDataPath, "osagent.properties");
    private static bool TryGetValueForField<T>(string[] lines, Expression<Func<LoggerConfig, T>> fieldSelector, out T val)
    {
        var memberExpression = (MemberExpression)fieldSelector.Body;
        var fieldName = memberExpression.Member.Name;
        var searchText = $"{ParameterPrefix}.{fieldName.ToLower()}";
        var regex = new Regex($"^{searchText.Replace(".", "\\.")}=(.*)$", RegexOptions.IgnoreCase);
        string? result = null;

        foreach (var line in lines)
        {
            var match = regex.Match(line);
            if (!match.Success)
                continue;

            result = match.Groups[1].Value;
            break;
        }

        if (result is null)
        {
            val = default!;
            return false;
        }

        val = (T)(memberExpression.Type switch
        {
            var s when typeof(Enum).IsAssignableFrom(s) => Enum.Parse(memberExpression.Type, result, true),
            var s when typeof(long).IsAssignableFrom(s) => long.Parse(result),
            var s when typeof(int).IsAssignableFrom(s) => int.Parse(result),
            var s when typeof(int?).IsAssignableFrom(s) => int.Parse(result),
            _ => throw new NotImplementedException($"Type '{memberExpression.Type}' is not implemented")
        });

        return true;
    }
}
