/*
 * Adds source-tagged logging to Serilog at Error, Fatal, Warning, Debug and Verbose levels. Every
 * message is prefixed with the calling class and method names. The shorter overloads fill in
 * defaults and forward the call until it reaches the full overload for that level. The full
 * overload builds the property array and picks the Serilog call with or without an exception.
 */
using System;
using System.Collections.Generic;
using Serilog;

namespace Tallatix.Sbr.OsAgent.Infrastructure.Extensions;

public static class SerilogExtensions
{
    /// <summary>
    /// Template used when a caller logs only an exception, so the message reads as the source
    /// followed by this phrase.
    /// </summary>
    private const string DefaultTemplate = "throws exception";

    public static void ErrorWithSource(this ILogger logger, Exception exception, string className, string methodName)
    {
        // An exact match for the four-argument overload below, which then passes null property
        // values.
        logger.ErrorWithSource(exception, DefaultTemplate, className, methodName);
    }

    public static void ErrorWithSource(this ILogger logger, string template, string className, string methodName)
    {
        // The trailing null binds as the params array itself, not as one null element. Passing
        // null this way reaches the full overload with no extra values and no exception.
        logger.ErrorWithSource(template, className, methodName, null);
    }

    public static void ErrorWithSource(this ILogger logger, Exception exception, string template, string className, string methodName)
    {
        logger.ErrorWithSource(exception, template, className, methodName, null);
    }

    public static void ErrorWithSource(this ILogger logger, string template, string className, string methodName, params object[] propertyValues)
    {
        logger.ErrorWithSource(null, template, className, methodName, propertyValues);
    }

    public static void ErrorWithSource(this ILogger logger, Exception exception, string template, string className, string methodName, params object[] propertyValues)
    {
        // Class and method go first because Serilog binds values to placeholders by position. The
        // two prefix placeholders therefore take them, and propertyValues fill the template's own
        // placeholders in order. For example, template "read {file}" with "Reader", "Run" and
        // values ["a.txt"] yields className=Reader, methodName=Run, file=a.txt.
        List<object> list = new List<object> { className, methodName };
        // A null array adds nothing, so the message carries only the two source properties.
        if (propertyValues != null)
        {
            list.AddRange(propertyValues);
        }

        // A null exception switches to the Serilog call without one, so no exception is attached
        // to the event.
        if (exception != null)
        {
            logger.Error(exception, "{@className} -> {@methodName} " + template, list.ToArray());
        }
        else
        {
            logger.Error("{@className} -> {@methodName} " + template, list.ToArray());
        }
    }

    /// <summary>
    /// Fatal has only this full overload; the prefix and binding work as they do for Error.
    /// </summary>
    public static void FatalWithSource(this ILogger logger, Exception exception, string template, string className, string methodName, params object[] propertyValues)
    {
        List<object> list = new List<object> { className, methodName };
        if (propertyValues != null)
        {
            list.AddRange(propertyValues);
        }

        if (exception != null)
        {
            logger.Fatal(exception, "{@className} -> {@methodName} " + template, list.ToArray());
        }
        else
        {
            logger.Fatal("{@className} -> {@methodName} " + template, list.ToArray());
        }
    }

    /// <summary>
    /// Forwards with a null exception to the full Warning overload.
    /// </summary>
    public static void WarningWithSource(this ILogger logger, string template, string className, string methodName, params object[] propertyValues)
    {
        logger.WarningWithSource(null, template, className, methodName, propertyValues);
    }

    public static void WarningWithSource(this ILogger logger, Exception exception, string template, string className, string methodName, params object[] propertyValues)
    {
        List<object> list = new List<object> { className, methodName };
        if (propertyValues != null)
        {
            list.AddRange(propertyValues);
        }

        if (exception != null)
        {
            logger.Warning(exception, "{@className} -> {@methodName} " + template, list.ToArray());
        }
        else
        {
            logger.Warning("{@className} -> {@methodName} " + template, list.ToArray());
        }
    }

    /// <summary>
    /// Logs the exception with the default template and no extra values.
    /// </summary>
    public static void DebugWithSource(this ILogger logger, Exception exception, string className, string methodName)
    {
        logger.DebugWithSource(exception, DefaultTemplate, className, methodName, null);
    }

    public static void DebugWithSource(this ILogger logger, string template, string className, string methodName, params object[] propertyValues)
    {
        logger.DebugWithSource(null, template, className, methodName, propertyValues);
    }

    public static void DebugWithSource(this ILogger logger, Exception exception, string template, string className, string methodName, params object[] propertyValues)
    {
        List<object> list = new List<object> { className, methodName };
        if (propertyValues != null)
        {
            list.AddRange(propertyValues);
        }

        if (exception != null)
        {
            logger.Debug(exception, "{@className} -> {@methodName} " + template, list.ToArray());
        }
        else
        {
            logger.Debug("{@className} -> {@methodName} " + template, list.ToArray());
        }
    }

    /// <summary>
    /// Forwards with a null exception to the full Verbose overload.
    /// </summary>
    public static void VerboseWithSource(this ILogger logger, string template, string className, string methodName, params object[] propertyValues)
    {
        logger.VerboseWithSource(null, template, className, methodName, propertyValues);
    }

    public static void VerboseWithSource(this ILogger logger, Exception exception, string template, string className, string methodName, params object[] propertyValues)
    {
        List<object> list = new List<object> { className, methodName };
        if (propertyValues != null)
        {
            list.AddRange(propertyValues);
        }

        if (exception != null)
        {
            logger.Verbose(exception, "{@className} -> {@methodName} " + template, list.ToArray());
        }
        else
        {
            logger.Verbose("{@className} -> {@methodName} " + template, list.ToArray());
        }
    }
}
