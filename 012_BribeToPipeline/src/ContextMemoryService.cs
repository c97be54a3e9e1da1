using BribeTo.Domain;
using BribeTo.Domain.Abstractions;

namespace BribeTo.Pipeline;

/// <summary>A memória de contexto: as notas de cada agente e o contexto geral da persona.</summary>
public sealed class ContextMemoryService
{
    private readonly IContextMemoryStore _store;
    private readonly IClock _clock;

    public ContextMemoryService(IContextMemoryStore store, IClock clock)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>As notas do agente; vazio quando não há.</summary>
    public string GetNotes(string scheduleId) => _store.Get(ContextKeys.Agent(scheduleId))?.Notes ?? string.Empty;

    /// <summary>O contexto geral promovido à persona (provedor, especialidade); vazio quando não há.</summary>
    public string GetPersonaContext(AIProviderType provider, string specialty) =>
        _store.Get(ContextKeys.Persona(provider, specialty))?.Notes ?? string.Empty;
}
