using BribeTo.AI;
using BribeTo.Core.Prompting;
using BribeTo.Core.Templates;
using BribeTo.Domain;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Entities;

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

    /// <summary>
    /// Cria a persona que falta (só com <paramref name="force"/>) ou consolida a existente quando o
    /// intervalo de aprendizado venceu. True quando um brief novo foi guardado.
    /// </summary>
    public async Task<bool> ConsolidateIfDueAsync(IAIProvider provider, string model, string specialty, string apiKey,
        bool force, int intervalDays, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(provider);
        var now = _clock.UtcNow;
        var current = _store.Get(provider.Type, specialty);
        string system;
        if (current is null)
        {
            if (!force) return false;
            system = PersonalityPromptBuilder.BuildInitialPrompt(provider.Type, specialty);
        }
        else
        {
            if (!AgentLearningPolicy.IsDue(current.UpdatedAtUtc, intervalDays, now)) return false;
            system = PersonalityPromptBuilder.BuildConsolidationPrompt(provider.Type, specialty, current.Brief);
        }
        var result = await provider.GenerateAsync(apiKey,
            Generation.Request(model, new Dictionary<string, string>(), system, $"Especialidade: {specialty}", purpose: "persona"),
            cancellationToken).ConfigureAwait(false);
        if (result.Truncated || string.IsNullOrWhiteSpace(result.Text)) return false;
        var brief = result.Text.Trim();
        _store.Upsert(new PersonalityLearning(specialty, provider.Type, brief, Generation.Version(brief), now));
        return true;
    }
}
