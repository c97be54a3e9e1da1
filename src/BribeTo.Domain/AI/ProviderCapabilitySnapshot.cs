using System.Collections.Generic;

namespace BribeTo.Domain.AI;

/// <summary>
/// Capacidades de um provedor de IA. O Contano NÃO consome
/// isto hoje (ProviderSetupRecord.capability_json é persistido cru pelo a2e e
/// o Contano não parseia); é um contrato para o dia em que o Contano precisar
/// de overlay de parâmetros/modelos conhecidos.
/// </summary>
public sealed record ProviderCapabilitySnapshot(
    AIProviderType Type,
    IReadOnlyList<string> AvailableModels,
    string? DefaultModel,
    IReadOnlySet<string> SupportedParameters,
    IReadOnlyDictionary<string, IReadOnlyList<string>> AllowedValues,
    IReadOnlyDictionary<string, string>? DefaultValues = null);

/// <summary>
/// Medição real de uma chamada ao provedor (OpenRouter <c>usage</c>): tokens de
/// entrada/saída e, quando reportado, leitura de cache (ver
/// <see cref="AIResponsePayload.CacheReadTokens"/>). Usado por cost-agent: o custo
/// do lote passa a sair do consumo real deste modelo em vez do estimado por
/// <see cref="PricingCatalog"/>. <paramref name="TotalTokens"/> pode vir <c>0</c> quando
/// o provedor não reporta; use <see cref="EffectiveTotal"/> quando o total for necessário.
/// </summary>
public sealed record TokenUsage(
    int PromptTokens,
    int CompletionTokens,
    int TotalTokens,
    int CacheReadTokens = 0,
    int CacheWriteTokens = 0,
    int ReasoningTokens = 0)
{
    /// <summary>
    /// Total de tokens: quando TotalTokens não é positivo (o provedor não reportou),
    /// devolvemos Prompt + Completion para refletir o consumo real.
    /// Caso contrário devolvemos o TotalTokens informado.
    /// </summary>
    public int EffectiveTotal =>
        TotalTokens <= 0 ? PromptTokens + CompletionTokens : TotalTokens;
}
