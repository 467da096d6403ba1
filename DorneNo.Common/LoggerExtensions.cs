/*
 * Provides the logging helpers used across the library through four LoggerMessage delegates, each
 * built once and reused for every call. Each delegate writes at a fixed level with a fixed event
 * id (Information 0, Warning 40, Error 41, Debug 100), and the message fills the {Message}
 * placeholder. A static LoggerFactory can be assigned for CreateLogger to use. Until one is
 * assigned, each CreateLogger call builds a new LoggerFactory with no providers, so its loggers
 * write nowhere.
 */
using Microsoft.Extensions.Logging;

namespace DorneNo.Common;

/// <summary>
/// Wraps cached LoggerMessage delegates so every entry gets the "DorneNo:" prefix and a fixed
/// event id per level.
/// </summary>
public static class LoggerExtensions
{
    private static readonly Action<ILogger, string, Exception?> LogInformationAction = LoggerMessage.Define<string>(
        logLevel: LogLevel.Information,
        eventId: new EventId(0, nameof(LogInformationMessage)),
        formatString: "DorneNo: {Message}");

    private static readonly Action<ILogger, string, Exception?> LogWarningAction = LoggerMessage.Define<string>(
        logLevel: LogLevel.Warning,
        eventId: new EventId(40, nameof(LogWarningMessage)),
        formatString: "DorneNo: {Message}");

    private static readonly Action<ILogger, string, Exception?> LogErrorAction = LoggerMessage.Define<string>(
        logLevel: LogLevel.Error,
        eventId: new EventId(41, nameof(LogErrorMessage)),
        formatString: "DorneNo: {Message}");

    private static readonly Action<ILogger, string, Exception?> LogDebugAction = LoggerMessage.Define<string>(
        logLevel: LogLevel.Debug,
        eventId: new EventId(100, nameof(LogDebugMessage)),
        formatString: "DorneNo: {Message}");
    
    /// <summary>
    /// Assign this before creating loggers, because a logger stays bound to the factory that
    /// created it.
    /// </summary>
    internal static ILoggerFactory? LoggerFactory { get; set; }

    internal static ILogger CreateLogger<T>() => 
        LoggerFactoryExtensions.CreateLogger<T>(LoggerFactory ?? new LoggerFactory());

    internal static ILogger CreateLogger(string categoryName) => 
        (LoggerFactory ?? new LoggerFactory()).CreateLogger(categoryName);

    internal static void LogInformationMessage(this ILogger logger, string message)
    {
        LogInformationAction(logger, message, null);
    }

    internal static void LogWarningMessage(this ILogger logger, string message)
    {
        LogWarningAction(logger, message, null);
    }

    internal static void LogErrorMessage(this ILogger logger, string message)
    {
        LogErrorAction(logger, message, null);
    }

    /// <summary>
    /// The exception-first and message-first overloads differ only in argument order and write the
    /// same entry. The exception goes to the delegate's Exception parameter, so logging providers
    /// can record it with the message.
    /// </summary>
    internal static void LogErrorMessage(this ILogger logger, Exception exception, string message)
    {
        LogErrorAction(logger, message, exception);
    }

    internal static void LogErrorMessage(this ILogger logger, Exception exception, string message,
        Dictionary<string, string> details)
    {
        LogErrorAction(logger, message, exception);
    }

    internal static void LogErrorMessage(this ILogger logger, string message, Exception exception)
    {
        LogErrorAction(logger, message, exception);
    }

    internal static void LogErrorMessage(this ILogger logger, string message, Exception exception,
        Dictionary<string, string> details)
    {
        LogErrorAction(logger, message, exception);
    }

    internal static void LogDebugMessage(this ILogger logger, string message)
    {
        LogDebugAction(logger, message, null);
    }
}
