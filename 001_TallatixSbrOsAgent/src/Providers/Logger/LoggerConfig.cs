/*
 * Builds the logging settings from the lines of a properties file, looking each one up under the
 * osagent.logs prefix. A setting replaces its default only when PropertiesProvider finds and
 * converts it; otherwise the size limit stays 100 MB, the level INFO, console output off and the
 * file count unset. The private constructor leaves ReadFromFile as the only way to get an
 * instance.
 */
using Serilog.Events;
using Tallatix.Sbr.OsAgent.Infrastructure.Helpers;
using Tallatix.Sbr.OsAgent.Providers.Configuration;

namespace Tallatix.Sbr.OsAgent.Providers.Logger;

internal sealed class LoggerConfig
{
    private const string ParameterPrefix = "osagent.logs";
    public string Path => PathHelper.LogsPath;
    private int FileSizeLimitMB { get; set; } = 100;
    /// <summary>
    /// Computed in long arithmetic so large limits do not overflow int: the default 100 gives 100 ×
    /// 1024 × 1024 = 104,857,600 bytes.
    /// </summary>
    public long FileSizeLimit => FileSizeLimitMB * 1024L * 1024;
    /// <summary>
    /// Null when the setting is absent or set to 0.
    /// </summary>
    public int? FileCount { get; private set; }
    public bool Console { get; private set; }
    private LogLevel Level { get; set; } = LogLevel.INFO;
    /// <summary>
    /// The default branch is reached only by a LogLevel value outside the declared members, such as
    /// one cast from an integer.
    /// </summary>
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

    public static LoggerConfig ReadFromFile(string[] lines)
    {
        var result = new LoggerConfig();

        // The property names from nameof are what the lookup receives, so renaming these
        // properties changes which settings are read.
        if (PropertiesProvider.TryGetValueForField<LoggerConfig, int>(ParameterPrefix, lines, nameof(FileSizeLimitMB), out var fileSizeLimitMB))
            result.FileSizeLimitMB = fileSizeLimitMB;
        if (PropertiesProvider.TryGetValueForField<LoggerConfig, int>(ParameterPrefix, lines, nameof(FileCount), out var fileCount))
            result.FileCount = fileCount == 0 ? null : fileCount;
        if (PropertiesProvider.TryGetValueForField<LoggerConfig, LogLevel>(ParameterPrefix, lines, nameof(Level), out var level))
            result.Level = level;
        if (PropertiesProvider.TryGetValueForField<LoggerConfig, bool>(ParameterPrefix, lines, nameof(Console), out var console))
            result.Console = console;

        return result;
    }
}
