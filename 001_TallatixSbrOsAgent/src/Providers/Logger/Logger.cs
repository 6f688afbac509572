/*
 * Wraps one shared Serilog pipeline that the static constructor builds from PropertiesProvider.Log
 * the first time the type is used. It creates the log directory if needed, writes to a rolling
 * file with EarlyCompressHook and can also write to the console. Each instance binds its own
 * TaskGuid property and forwards calls to Serilog. The WithSource variants add class and method
 * names. PathRemoveFormatter masks directory paths in stack-trace lines before any sink writes
 * them.
 */
using System.Text.RegularExpressions;
using Serilog;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Tallatix.Sbr.OsAgent.Infrastructure.Extensions;
using Tallatix.Sbr.OsAgent.Providers.Configuration;

namespace Tallatix.Sbr.OsAgent.Providers.Logger;

internal class Logger : ILogger
{
    /// <summary>
    /// Only the file template carries {Exception}, so stack traces reach the file but not the
    /// console.
    /// </summary>
    private const string FileTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{TaskGuid}] {Message:lj}{NewLine}{Exception}";

    private const string ConsoleTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] [{TaskGuid}] {Message:lj}{NewLine}";

    private static readonly Serilog.ILogger BaseLoggerInstance;
    private static readonly string PathLogs;
    private readonly TimeSpan _compressLogCheckInterval = TimeSpan.FromHours(1);
    private readonly Serilog.ILogger _logger;

    /// <summary>
    /// Runs once per process. An exception here, such as an invalid log path, makes every later use
    /// of Logger fail with TypeInitializationException.
    /// </summary>
    static Logger()
    {
        var properties = PropertiesProvider.Log;

        PathLogs = properties.Path;

        if (Directory.Exists(properties.Path) == false)
            Directory.CreateDirectory(properties.Path);

        var fileTemplateFormatter = new PathRemoveFormatter(FileTemplate);
        var consoleTemplateFormatter = new PathRemoveFormatter(ConsoleTemplate);

        // The file rolls daily and also when it reaches FileSizeLimit. When FileCount is unset,
        // the hook gets int.MaxValue, so its archive pruning never deletes anything.
        var configuration = new LoggerConfiguration()
            .Enrich.FromLogContext()
            .MinimumLevel.Is(properties.SerilogLevel)
            .WriteTo.File(
                formatter: fileTemplateFormatter,
                path: properties.Path + "/osagent.log",
                fileSizeLimitBytes: properties.FileSizeLimit,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: properties.FileCount,
                hooks: new EarlyCompressHook(properties.Path, properties.FileCount ?? int.MaxValue));

        // The console sink is added only when enabled in the properties.
        if (properties.Console)
            configuration.WriteTo.Console(formatter: consoleTemplateFormatter);

        BaseLoggerInstance = configuration.CreateLogger();
    }

    public Logger(string taskGuid)
    {
        // Every event from this instance carries TaskGuid, which fills the [{TaskGuid}] slot in
        // both templates.
        _logger = BaseLoggerInstance.ForContext("TaskGuid", taskGuid);
    }

    public Serilog.ILogger InternalLogger => _logger;

    public void Information(string message)
    {
        Information(message, null);
    }

    public void Information(string message, params object[] propertyValues)
    {
        _logger.Information(message, propertyValues);
    }

    public void Warning(string message)
    {
        _logger.Warning(message);
    }

    public void Warning(string className, string methodName, string template, params object[] propertyValues)
    {
        _logger.WarningWithSource(template, className, methodName, propertyValues);
    }

    public void Error(string className, string methodName, string template, params object[] propertyValues)
    {
        // With a null exception, the event carries no exception, so the {Exception} slot stays
        // empty.
        _logger.ErrorWithSource(null, template, className, methodName, propertyValues);
    }

    public void Error(string className, string methodName, Exception exception, string template)
    {
        _logger.ErrorWithSource(exception, template, className, methodName);
    }

    public void Error(string className, string methodName, Exception exception)
    {
        _logger.ErrorWithSource(exception, className, methodName);
    }

    public void Error(string className, string methodName, Exception exception, string template, params object[] propertyValues)
    {
        _logger.ErrorWithSource(exception, template, className, methodName, propertyValues);
    }

    public void Fatal(string message)
    {
        _logger.Fatal(message);
    }

    public void Fatal(string template, params object[] propertyValues)
    {
        _logger.Fatal(template, propertyValues);
    }

    public void Fatal(Exception exception, string error)
    {
        _logger.Fatal(exception, error);
    }

    public void Fatal(Exception exception, string template, params object[] propertyValues)
    {
        _logger.Fatal(exception, template, propertyValues);
    }

    public void Debug(string message, params object[] propertyValues)
    {
        _logger.Debug(message, propertyValues);
    }

    public void Debug(string className, string methodName, string template, params object[] propertyValues)
    {
        _logger.DebugWithSource(template, className, methodName, propertyValues);
    }

    public void Debug(string className, string methodName, Exception exception)
    {
        _logger.DebugWithSource(exception, className, methodName);
    }

    public void Verbose(string className, string methodName, string template, params object[] propertyValues)
    {
        _logger.VerboseWithSource(template, className, methodName, propertyValues);
    }

    public void Debug(string className, string methodName, Exception exception, string template,
        params object[] propertyValues)
    {
        _logger.DebugWithSource(exception, template, className, methodName, propertyValues);
    }

    public void Warning(string className, string methodName, Exception exception, string template,
        params object[] propertyValues)
    {
        _logger.WarningWithSource(exception, template, className, methodName, propertyValues);
    }
}

// https://github.com/serilog/serilog/issues/1615
internal class PathRemoveFormatter : ITextFormatter
{
    private const string StackTracePattern = @"(\bin\s+)(.+)([\\\/].+:line\s+\d{1,4})";
    private readonly MessageTemplateTextFormatter _textFormatter;

    private readonly Regex _stackTraceRegex =
        new(StackTracePattern, RegexOptions.Compiled);

    public PathRemoveFormatter(string baseFormat)
    {
        _textFormatter = new MessageTemplateTextFormatter(baseFormat);
    }

    public void Format(LogEvent logEvent, TextWriter output)
    {
        // The event is rendered to a string first, so the regex can rewrite the whole line,
        // exception text included. It also matches such a pattern in ordinary message text.
        using var writer = new StringWriter();

        _textFormatter.Format(logEvent, writer);
        var message = writer.ToString();

        message = _stackTraceRegex.Replace(message, "$1***$3");
        output.Write(message);
    }
}
