using BribeTo.Domain.Abstractions;
using BribeTo.RemoteAccess;
using BribeTo.Remote.Contract;

namespace BribeTo.Service;

/// <summary>
/// Aplica a resposta remota a uma decisão ao vivo na camada de processo do serviço.
///
/// A posse única mora no TryAnswer (a primeira resposta gravada ganha); uma
/// resposta divergente que chega depois não a reescreve. O resultado devolvido
/// leva sempre o vencedor real registrado no banco.
/// </summary>
public sealed class BatchDecisionAnswerApplier : IRemoteDecisionApplier
{
    private readonly IBatchDecisionStore _store;
    private readonly IClock _clock;

    public BatchDecisionAnswerApplier(IBatchDecisionStore store, IClock clock)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public RemoteDecisionAnswered? Apply(string decisionId, string optionId)
    {
        // Empty ids and unknown decisions return null, so nothing is broadcast for them.
        if (string.IsNullOrEmpty(decisionId) || string.IsNullOrEmpty(optionId)) return null;
        if (_store.Get(decisionId) is null) return null;

        // The result of TryAnswer is ignored on purpose; the record is read again below to learn
        // who actually won.
        _store.TryAnswer(decisionId, optionId, answeredBy: "um celular", _clock.UtcNow);

        // A resposta VENCEDORA não é a tentada se outra já tinha posse: o
        // broadcast leva o vencedor real.
        var winner = _store.Get(decisionId)!;
        // Label falls back to the stored option id, then to the attempted id, so the broadcast
        // never carries a null label.
        var label = winner.Options.FirstOrDefault(o => o.Id == winner.AnswerOptionId)?.Label
                    ?? winner.AnswerOptionId
                    ?? optionId;
        return new RemoteDecisionAnswered(
            winner.DecisionId,
            winner.AnswerOptionId ?? optionId,
            label,
            winner.AnsweredBy ?? "um celular");
    }
}
