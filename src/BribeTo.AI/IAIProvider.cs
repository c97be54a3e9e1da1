using BribeTo.Domain;
using BribeTo.Domain.AI;

namespace BribeTo.AI;

/// <summary>Contrato comum dos provedores de geração de texto.</summary>
public interface IAIProvider
{
    /// <summary>
    /// Identifies which provider an implementation serves.
    /// </summary>
    AIProviderType Type { get; }

    Task<IReadOnlyList<ModelInfo>> ListModelsAsync(string apiKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Works from an already-listed model set and makes no network call, so it can be recomputed
    /// whenever the selected model changes.
    /// </summary>
    ProviderCapabilitySnapshot Capabilities(IReadOnlyList<ModelInfo> models, string? selectedModel = null);

    Task<GenerationResult> GenerateAsync(string apiKey, GenerationRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Enumeração da falha em um valor estável e independente de idioma.
/// O que a tela exibir é decidido por catálogo de mensagens, nunca por
/// comparação de texto interno.
/// </summary>
public enum ProviderFault
{
    /// <summary>Nenhuma — caminho de sucesso.</summary>
    None,

    /// <summary>Autenticação/autorização: chave inválida ou sem permissão.</summary>
    Credential,

    /// <summary>Limite de uso atingido: 429 sem prazo de retry (quota) ou recusa de fatura.</summary>
    Quota,

    /// <summary>Saturação: 429 com retry após, 5xx, timeout.</summary>
    Overload,

    /// <summary>Modelo indisponível/inexistente: 404.</summary>
    Model,

    /// <summary>Requisição inválida: contrato quebrado, parâmetro desconhecido.</summary>
    Request,

    /// <summary>Filtro de conteúdo do provedor bloqueou a geração.</summary>
    Content,
}
