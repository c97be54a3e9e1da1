using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Decisions;

namespace BribeTo.Pipeline;

/// <summary>
/// O perguntador do serviço, que não tem janela: devolve a resposta já dada; senão registra a
/// decisão (idempotente) e devolve null na hora — a unidade espera, e a resposta chega pelo
/// celular ou pelo app até o próximo ciclo.
/// </summary>
public sealed class DeferringBatchDecisionPrompter(IBatchDecisionStore store, IClock clock) : IBatchDecisionPrompter
{
    public Task<string?> AskAsync(BatchQuestion question, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(question);
        var existing = store.Get(question.DecisionId);
        if (existing is { Status: BatchDecisionStatus.Answered }) return Task.FromResult(existing.AnswerOptionId);
        if (existing is null) store.Create(question, clock.UtcNow);
        return Task.FromResult<string?>(null);
    }
}
