using BribeTo.AI;
using BribeTo.Core.Prompting;
using BribeTo.Domain;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Entities;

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

    /// <summary>Promove as notas dos agentes ao contexto geral da persona (provedor, especialidade).</summary>
    public async Task PromotePersonaContextAsync(IAIProvider provider, string model, string specialty, string apiKey,
        IReadOnlyList<string> notes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(provider);
        if (notes.Count == 0) return;
        var current = GetPersonaContext(provider.Type, specialty);
        var system = current.Length == 0
            ? PersonalityContextPromptBuilder.BuildInitialPrompt(provider.Type, specialty)
            : PersonalityContextPromptBuilder.BuildDeltaPrompt(provider.Type, specialty, current);
        var result = await Generation.RunAsync(provider, apiKey, Generation.Request(model, new Dictionary<string, string>(),
            system, string.Join("\n\n---\n\n", notes), purpose: "contexto_persona"), null, null, cancellationToken).ConfigureAwait(false);
        Save(ContextKeys.Persona(provider.Type, specialty), result.Text);
    }

    /// <summary>Atualiza as notas do agente com o que a execução usou (insumos) e produziu.</summary>
    public async Task UpdateNotesAsync(ReportContext context, string inputs, string produced, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        var current = GetNotes(context.ScheduleId);
        var system = current.Length == 0
            ? ContextNotesPromptBuilder.BuildInitialPrompt(context.Provider.Type)
            : ContextNotesPromptBuilder.BuildDeltaPrompt(context.Provider.Type, current);
        var result = await Generation.RunAsync(context.Provider, context.ApiKey, Generation.Request(context.Model, context.Parameters,
            system, $"# INSUMOS\n{inputs}\n\n# DOCUMENTO\n{produced}", purpose: "notas_contexto"), null, context.ScheduleId, cancellationToken).ConfigureAwait(false);
        Save(ContextKeys.Agent(context.ScheduleId), result.Text);
    }

    private void Save(string key, string text) =>
        _store.Upsert(new ContextMemory(key, text.Trim(), Generation.Version(text), _clock.UtcNow));
}
