using System;
using BribeTo.Domain.Abstractions;

namespace BribeTo.Domain.Logging;

/// <summary>
/// Um registro de log do backend — equivalente aos campos do LangSmith e do
/// Helicone, de forma que toda chamada a um provider (e qualquer outro evento
/// do backend) fique auditável para debug. Vai para a Observabilidade do
/// painel de controle.
/// </summary>
public sealed record LogEntry
{
    public long Id { get; init; }
    public DateTimeOffset Timestamp { get; init; }
    public LogLevel Level { get; init; }

    /// <summary>Provider de IA envolvido (ex.: "Gemini"); nulo se não aplicável.</summary>
    public string? Provider { get; init; }

    /// <summary>Modelo chamado; nulo se não aplicável.</summary>
    public string? Model { get; init; }

    /// <summary>Ação lógica (ex.: "ai.chat", "ai.test") — substitui o endpoint.</summary>
    public string? Action { get; init; }

    /// <summary>ID de correlação para segmentar entradas relacionadas.</summary>
    public string? CorrelationId { get; init; }

    /// <summary>HTTP status da chamada ao provider, quando houver.</summary>
    public int? StatusCode { get; init; }
    public long? LatencyMs { get; init; }
    /// <summary>
    /// Token counts are nullable so a missing count stays distinct from a reported zero.
    /// TotalTokens is stored as given, not derived from the other counts.
    /// </summary>
    public int? PromptTokens { get; init; }
    public int? CompletionTokens { get; init; }
    public int? TotalTokens { get; init; }
    public int? CacheReadTokens { get; init; }
    public int? CacheWriteTokens { get; init; }
    public int? ReasoningTokens { get; init; }

    /// <summary>Mensagem curta/resumo do evento.</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>Detalhe completo (stack trace, corpo de erro retornado, etc.).</summary>
    public string? Detail { get; init; }
}

/// <summary>
/// No-op de <see cref="IAppLogger"/> para testes e para inicialização antes do
/// <c>LocalDbLogSink</c> existir: descarta qualquer entrada de log.
/// </summary>
public sealed class NullAppLogger : IAppLogger
{
    /// <summary>
    /// One shared instance serves every caller; the type holds no state, so concurrent callers
    /// cannot interfere with each other.
    /// </summary>
    public static NullAppLogger Instance { get; } = new();

    /// <summary>
    /// Private so that Instance stays the only instance.
    /// </summary>
    private NullAppLogger()
    {
    }

    /// <summary>
    /// The body is empty, so the entry, even a null one, is neither read nor stored.
    /// </summary>
    public void Log(LogEntry entry)
    {
    }
}
