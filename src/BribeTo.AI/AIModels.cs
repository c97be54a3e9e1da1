using BribeTo.Domain.AI;

namespace BribeTo.AI;

/// <summary>
/// Solicitação de geração enviada a um provedor. <paramref name="Parameters"/> traz opções específicas de cada
/// API (budget_tokens, reasoning_effort…) e é repassado como veio, sem validação/clamp aqui.
/// </summary>
public sealed record GenerationRequest(
    string Model,
    string SystemPrompt,
    string UserContent,
    int MaxTokens = 4096,
    double? Temperature = null,
    IReadOnlyDictionary<string, string>? Parameters = null,
    bool CacheSystemPrompt = false,
    string? CacheKey = null,
    IReadOnlyList<ImageInput>? Images = null,
    string? Purpose = null,
    bool WebSearch = false);

/// <summary>Imagem para análise visual (gráfico, print). <paramref name="Name"/> é só para log.</summary>
public sealed record ImageInput(string Name, string MediaType, byte[] Data);
