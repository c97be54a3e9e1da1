/*
 * Holds one log action code and the three log severity levels.
 */
namespace BribeTo.Domain.Logging;

public static class LogActions
{
    public const string WebSearchUnavailable = "busca_web_indisponivel";
}

public enum LogLevel { Info, Warning, Error }
