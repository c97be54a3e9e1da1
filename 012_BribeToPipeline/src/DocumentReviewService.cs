using BribeTo.Domain;
using BribeTo.Domain.Abstractions;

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
}
