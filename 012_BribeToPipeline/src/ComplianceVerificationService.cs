using BribeTo.Domain;
using BribeTo.Domain.Abstractions;

namespace BribeTo.Pipeline;

/// <summary>
/// Verificação de conformidade dos documentos entregues: os achados (órgãos, normas, requisitos)
/// por provedor, especialidade e tipo de documento, que voltam como FONTES VERIFICADAS.
/// </summary>
public sealed class ComplianceVerificationService
{
    private readonly IContextMemoryStore _store;
    private readonly IClock _clock;
    private readonly IAppLogger _logger;

    public ComplianceVerificationService(IContextMemoryStore store, IClock clock, IAppLogger logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Os achados guardados; vazio quando não há.</summary>
    public string GetFindings(AIProviderType provider, string specialty, string documentTypeKey) =>
        _store.Get(ContextKeys.Compliance(provider, specialty, documentTypeKey))?.Notes ?? string.Empty;
}
