using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Decisions;

namespace BribeTo.Presentation;

/// <summary>
/// <see cref="IBatchDecisionPrompter"/> da aplicação desktop: grava a decisão na ledger (em
/// circulação neste ciclo) e abre o popup NESTE computador. Se outro PC já respondeu
/// (corrida), o popup sai fechado e vale a resposta salva. Se o popup for dispensado
/// (fechado / houve conflito), devolve a decisão registrada (ou a resposta de outro PC).
/// </summary>
public sealed class LocalBatchDecisionPrompter : IBatchDecisionPrompter
{
    private readonly IBatchDecisionStore _store;
    private readonly IClock _clock;
    private readonly string _deviceLabel;
    private readonly Func<BatchQuestion, CancellationToken, Task<string?>> _showPopup;

    /// <param name="showPopup">Abre o popup de decisão (marshalea para a UI) e devolve a
    /// opção escolhida, ou <c>null</c> se dispensado.</param>
    public LocalBatchDecisionPrompter(
        IBatchDecisionStore store,
        IClock clock,
        string deviceLabel,
        Func<BatchQuestion, CancellationToken, Task<string?>> showPopup)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // A blank label falls back to a fixed text so the answer record always names some device.
        _deviceLabel = string.IsNullOrWhiteSpace(deviceLabel) ? "este computador" : deviceLabel;
        _showPopup = showPopup ?? throw new ArgumentNullException(nameof(showPopup));
    }

    public async Task<string?> AskAsync(BatchQuestion question, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(question);

        // Já respondida em outro PC → o popup não abre; segue-se com a resposta salva.
        var existing = _store.Get(question.DecisionId);
        // An answered decision always carries its option, so no popup opens for a question settled
        // elsewhere.
        if (existing is { Status: BatchDecisionStatus.Answered })
            return existing.AnswerOptionId!;

        // Grava a decisão (idempotente) para o outro PC poder responder enquanto este ouve.
        if (existing is null)
            _store.Create(question, _clock.UtcNow);

        // The popup can take as long as the user needs, so another computer may answer meanwhile;
        // the store is re-read below rather than trusting the earlier snapshot.
        var chosen = await _showPopup(question, cancellationToken).ConfigureAwait(false);
        if (chosen is null)
        {
            // Fechado / conflito: devolve o que estiver registrado (ou a resposta de outro PC).
            return _store.Get(question.DecisionId)?.AnswerOptionId;
        }

        // TryAnswer returning false means a different answer was recorded first; returning that
        // stored option keeps every computer on the same choice.
        return _store.TryAnswer(question.DecisionId, chosen, _deviceLabel, _clock.UtcNow)
            ? chosen
            // Corrida: outro PC respondeu primeiro → a resposta gravada prevalece.
            : _store.Get(question.DecisionId)?.AnswerOptionId;
    }
}
