namespace BribeTo.AI;

/// <summary>Modelo listado pelo fornecedor. <paramref name="Id"/> é o que vai no campo "model" das requisições.</summary>
public sealed record ModelInfo(string Id, string DisplayName);

/// <summary>Texto final de uma geração, com o uso real de tokens quando o provedor o fornece.</summary>
public sealed record GenerationResult(
    string Text,
    BribeTo.Domain.AI.TokenUsage? Usage = null,
    bool Truncated = false,
    IReadOnlyList<SourceCitation>? Sources = null)
{
    /// <summary>
    /// A null result turns into an empty string, so code that expects a string never gets null.
    /// </summary>
    public static implicit operator string(GenerationResult result) => result?.Text ?? string.Empty;

    /// <summary>
    /// A plain string becomes a result with no usage, not truncated, and with no sources.
    /// </summary>
    public static implicit operator GenerationResult(string text) => new(text);
}

/// <summary>Página citada no contexto web fornecido a algumas capacidades do provedor.</summary>
public sealed record SourceCitation(string Title, string Url);
