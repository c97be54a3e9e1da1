using BribeTo.Core.Prompting;
using BribeTo.Domain;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Entities;

namespace BribeTo.Pipeline;

/// <summary>As lições de qualidade do agente, aprendidas das revisões reprovadas.</summary>
public sealed class DocumentReviewService
{
    private readonly IContextMemoryStore _store;
    private readonly IClock _clock;

    public DocumentReviewService(IContextMemoryStore store, IClock clock)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>As lições guardadas do agente; vazio quando não há.</summary>
    public string GetLessons(string scheduleId) => _store.Get(ContextKeys.Quality(scheduleId))?.Notes ?? string.Empty;

    /// <summary>Transforma os problemas de uma revisão reprovada em lições do agente.</summary>
    public async Task LearnAsync(ReportContext context, string problems, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        var current = GetLessons(context.ScheduleId);
        var system = current.Length == 0
            ? DocumentReviewPromptBuilder.BuildLessonsInitial(context.Provider.Type)
            : DocumentReviewPromptBuilder.BuildLessonsDelta(context.Provider.Type, current);
        var result = await Generation.RunAsync(context.Provider, context.ApiKey, Generation.Request(context.Model, context.Parameters,
            system, problems, purpose: "licoes_qualidade"), null, context.ScheduleId, cancellationToken).ConfigureAwait(false);
        _store.Upsert(new ContextMemory(ContextKeys.Quality(context.ScheduleId), result.Text.Trim(), Generation.Version(result.Text), _clock.UtcNow));
    }
}
