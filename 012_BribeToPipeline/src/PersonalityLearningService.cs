using BribeTo.Domain;
using BribeTo.Domain.Abstractions;

namespace BribeTo.Pipeline;

/// <summary>A persona (brief de estilo) por provedor e especialidade.</summary>
public sealed class PersonalityLearningService
{
    private readonly IPersonalityLearningStore _store;
    private readonly IClock _clock;

    public PersonalityLearningService(IPersonalityLearningStore store, IClock clock)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>O brief guardado; vazio quando ainda não há persona.</summary>
    public string GetBrief(AIProviderType provider, string specialty) =>
        _store.Get(provider, specialty)?.Brief ?? string.Empty;
}
