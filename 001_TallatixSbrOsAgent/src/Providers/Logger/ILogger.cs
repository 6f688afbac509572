using Tallatix.Sbr.OsAgent.Services.BackupService;
using Serilog;

namespace Tallatix.Sbr.OsAgent.Providers.Logger;

/// <summary>
/// Logger.
/// </summary>
public interface ILogger
{
    /// <summary>
    /// Gets Internal logger using by internal system.
    /// </summary>
    ///
    /// <remarks>
    /// You should use the methods of the <see cref="ILogger"/> interface instead.
    /// </remarks>
    Serilog.ILogger InternalLogger { get; }

    /// <summary>
    /// Writes an information.
    /// </summary>
    /// <param name="message">Message.</param>
    void Information(string message);

    /// <summary>
    /// Logs information as an interpolated string and associated properties.
    /// </summary>
    /// <param name="message">
    /// Message template describing the event.
    /// </param>
    /// <param name="propertyValues">Objects to format.</param>
    void Information(string message, params object[] propertyValues);

    /// <summary>
    /// Writes a warning.
    /// </summary>
    /// <param name="message">Message.</param>
    void Warning(string message);

    /// <summary>
    /// Writes a warning with formatting.
    /// </summary>
    /// <param name="className">Class name.</param>
    /// <param name="methodName">Method name.</param>
    /// <param name="template">Template.</param>
    /// <param name="propertyValues">Arguments.</param>
    void Warning(string className, string methodName, string template, params object[] propertyValues);

    /// <summary>
    /// Writes a warning with exception.
    /// </summary>
    /// <param name="className">Class name.</param>
    /// <param name="methodName">Method name.</param>
    /// <param name="exception">Exception.</param>
    /// <param name="template">Template.</param>
    /// <param name="propertyValues">Arguments.</param>
    void Warning(string className, string methodName, Exception exception, string template, params object[] propertyValues);

    /// <summary>
    /// Writes an error.
    /// </summary>
    /// <param name="className">Class name.</param>
    /// <param name="methodName">Method name.</param>
    /// <param name="template">Template.</param>
    /// <param name="propertyValues">Arguments.</param>
    void Error(string className, string methodName, string template, params object[] propertyValues);

    /// <summary>
    /// Writes an error.
    /// </summary>
    /// <param name="className">Class name.</param>
    /// <param name="methodName">Method name.</param>
    /// <param name="exception">Exception.</param>
    /// <param name="template">Template.</param>
    void Error(string className, string methodName, Exception exception, string template);

    /// <summary>
    /// Writes an error.
    /// </summary>
    /// <param name="className">Class name.</param>
    /// <param name="methodName">Method name.</param>
    /// <param name="exception">Exception.</param>
    void Error(string className, string methodName, Exception exception);

    /// <summary>
    /// Writes an error.
    /// </summary>
    /// <param name="className">Class name.</param>
    /// <param name="methodName">Method name.</param>
    /// <param name="exception">Exception.</param>
    /// <param name="template">Template.</param>
    /// <param name="propertyValues">Arguments.</param>
    void Error(string className, string methodName, Exception exception, string template, params object[] propertyValues);

    /// <summary>
    /// Writes the fatal with log event information.
    /// </summary>
    /// <param name="message">Message.</param>
    void Fatal(string message);

    /// <summary>
    /// Writes a fatal.
    /// </summary>
    /// <param name="template">Template.</param>
    /// <param name="propertyValues">Arguments.</param>
    void Fatal(string template, params object[] propertyValues);

    /// <summary>
    /// Writes the fatal with log event information.
    /// </summary>
    /// <param name="exception">Exception.</param>
    /// <param name="error">Error.</param>
    void Fatal(Exception exception, string error);

    /// <summary>
    /// Writes the fatal with log event information.
    /// </summary>
    /// <param name="exception">Exception.</param>
    /// <param name="template">Template.</param>
    /// <param name="propertyValues">Arguments.</param>
    void Fatal(Exception exception, string template, params object[] propertyValues);

    /// <summary>
    /// Writes a debug with log event information.
    /// </summary>
    /// <param name="message">Message.</param>
    /// <param name="propertyValues">Arguments.</param>
    void Debug(string message, params object[] propertyValues);

    /// <summary>
    /// Writes a debug with log event information.
    /// </summary>
    /// <param name="className">Class name.</param>
    /// <param name="methodName">Method name.</param>
    /// <param name="template">Template.</param>
    /// <param name="propertyValues">Arguments.</param>
    void Debug(string className, string methodName, string template, params object[] propertyValues);

    /// <summary>
    /// Writes a debug with log event information.
    /// </summary>
    /// <param name="className">Class name.</param>
    /// <param name="methodName">Method name.</param>
    /// <param name="exception">Exception.</param>
    /// <param name="template">Template.</param>
    /// <param name="propertyValues">Arguments.</param>
    void Debug(string className, string methodName, Exception exception, string template, params object[] propertyValues);

    /// <summary>
    /// Writes a debug with log event information.
    /// </summary>
    /// <param name="className">Class name.</param>
    /// <param name="methodName">Method name.</param>
    /// <param name="exception">Exception.</param>
    void Debug(string className, string methodName, Exception exception);

    /// <summary>
    /// Writes a verbose.
    /// </summary>
    /// <param name="className">Class name.</param>
    /// <param name="methodName">Method name.</param>
    /// <param name="template">Template.</param>
    /// <param name="propertyValues">Arguments.</param>
    void Verbose(string className, string methodName, string template, params object[] propertyValues);

    /// <summary>
    /// Factory.
    /// </summary>
    /// <param name="taskGuid">Task guid.</param>
    /// <returns>New instance.</returns>
    public delegate ILogger Factory(string taskGuid);
}
