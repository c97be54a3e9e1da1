/*
 * Wraps IAppLogger with Info, Warning and Error extension methods that differ only in the level
 * they pass to one private Write. Write stamps the current UTC time and sends a single LogEntry to
 * logger.Log. The optional action, correlation id and detail default to null and go into the entry
 * as given, so callers log one line without building the entry by hand.
 */
using BribeTo.Domain.Abstractions;

namespace BribeTo.Domain.Logging;

/// <summary>
/// Extensões de conveniência sobre <see cref="IAppLogger"/>: permitem logar sem
/// montar um <see cref="LogEntry"/> à mão.
/// </summary>
public static class AppLoggerExtensions
{
    public static void Info(this IAppLogger logger, string message, string? action = null,
        string? correlationId = null, string? detail = null)
        => Write(logger, LogLevel.Info, message, action, correlationId, detail);

    public static void Warning(this IAppLogger logger, string message, string? action = null,
        string? correlationId = null, string? detail = null)
        => Write(logger, LogLevel.Warning, message, action, correlationId, detail);

    public static void Error(this IAppLogger logger, string message, string? action = null,
        string? correlationId = null, string? detail = null)
        => Write(logger, LogLevel.Error, message, action, correlationId, detail);

    private static void Write(IAppLogger logger, LogLevel level, string message,
        string? action, string? correlationId, string? detail)
    {
        // Extension methods can be called on a null receiver, so a null logger reaches this point
        // and throws ArgumentNullException here, before any entry is built.
        ArgumentNullException.ThrowIfNull(logger);

        logger.Log(new LogEntry
        {
            Timestamp = DateTimeOffset.UtcNow,
            Level = level,
            Message = message,
            Action = action,
            CorrelationId = correlationId,
            Detail = detail,
        });
    }
}
