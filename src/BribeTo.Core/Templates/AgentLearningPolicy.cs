namespace BribeTo.Core.Templates;

/// <summary>
/// Política do auto-aprendizado temporal (re-aprendizado incremental): semanal por
/// padrão, mais espaçado pode ser configurado via <c>intervalDays</c>.
/// </summary>
public static class AgentLearningPolicy
{
    /// <summary>Intervalo padrão do re-aprendizado: semanal.</summary>
    public const int DefaultIntervalDays = 7;

    /// <summary>Indica se a janela de re-aprendizado venceu (ou nunca ocorreu).</summary>
    public static bool IsDue(DateTimeOffset lastUpdatedUtc, int intervalDays, DateTimeOffset now)
    {
        // Zero or negative would make every call due at once, so the interval must be at least one
        // day; the subtraction keeps the caller's offset handling.
        if (intervalDays < 1) throw new ArgumentOutOfRangeException(nameof(intervalDays));
        return now - lastUpdatedUtc >= TimeSpan.FromDays(intervalDays);
    }
}
