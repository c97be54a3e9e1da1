namespace BribeTo.Domain;

/// <summary>
/// Builds the string keys that keep one AI session per purpose; each key's prefix keeps the kinds
/// apart, so two kinds never collide for the same inputs.
/// </summary>
public static class ContextKeys
{
    /// <summary>
    /// The agent key is the raw schedule id with no prefix.
    /// </summary>
    public static string Agent(string scheduleId) => scheduleId;

    public static string Persona(AIProviderType provider, string specialty)
        => $"persona:{provider}:{specialty}";

    public static string Cataloger(AIProviderType provider, string scheduleId)
        => $"catalog:{provider}:{scheduleId}";

    public static string Quality(string scheduleId) => $"quality:{scheduleId}";

    /// <summary>
    /// Contexto do compliance-advisor — um por especialidade ↔ documento (isola
    /// a sessão por área e por produto).
    /// </summary>
    public static string Compliance(AIProviderType provider, string specialty, string documentTypeKey)
        => $"compliance:{provider}:{specialty}:{documentTypeKey}";
}
