using BribeTo.Domain;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Decisions;
using BribeTo.Persistence;
using BribeTo.RemoteAccess;
using BribeTo.Remote.Contract;

namespace BribeTo.Service;

/// <summary>
/// A visão remota das decisões em lote: as que estão pendentes e ainda não foram
/// publicadas aos dispositivos, e as respondidas que ainda faltam publicar.
///
/// Marcar como publicado é em memória por propósito: se o serviço morre entre o
/// cálculo e o envio, o evento se perde mas a decisão segue pendente e é publicada
/// de novo depois que o serviço volta.
/// </summary>
public sealed class BatchDecisionFeed : IRemoteDecisionFeed
{
    private readonly IBatchDecisionStore _decisions;
    private readonly ScheduleStore _schedules;
    /// <summary>
    /// Published state lives only in memory: after a restart every pending decision is announced
    /// again.
    /// </summary>
    private readonly HashSet<string> _requestedPublished = new(StringComparer.Ordinal);
    private readonly HashSet<string> _answeredPublished = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public BatchDecisionFeed(IBatchDecisionStore decisions, ScheduleStore schedules)
    {
        _decisions = decisions ?? throw new ArgumentNullException(nameof(decisions));
        _schedules = schedules ?? throw new ArgumentNullException(nameof(schedules));
    }

    public IReadOnlyList<RemoteDecisionRequested> PendingToBroadcast()
    {
        var result = new List<RemoteDecisionRequested>();
        // The gate is held only for the set lookup, not across the store and schedule queries.
        foreach (var record in _decisions.Pending())
        {
            lock (_gate)
            {
                if (_requestedPublished.Contains(record.DecisionId)) continue;
            }
            // Checked on every call, so a schedule that later allows remote access starts
            // publishing its still-pending decisions.
            if (!IsRemoteAllowed(record.ScheduleId)) continue; // por relatório
            result.Add(ToRequested(record));
        }
        return result;
    }

    public IReadOnlyList<RemoteDecisionAnswered> AnsweredToBroadcast()
    {
        string[] candidates;
        lock (_gate)
        {
            // Só uma decisão já anunciada pode ser dada como resolvida; respostas
            // de decisões não-remotas (e as de antes do serviço subir) ficam de
            // fora — o dispositivo nunca as viu.
            candidates = _requestedPublished.Where(id => !_answeredPublished.Contains(id)).ToArray();
        }

        var result = new List<RemoteDecisionAnswered>();
        foreach (var id in candidates)
        {
            var record = _decisions.Get(id);
            // Ids whose record vanished or is still pending stay candidates and are checked again
            // on later calls.
            if (record is null || record.Status != BatchDecisionStatus.Answered) continue;
            result.Add(ToAnswered(record));
        }
        return result;
    }

    public void MarkRequestedPublished(string decisionId)
    {
        lock (_gate) _requestedPublished.Add(decisionId);
    }

    public void MarkAnsweredPublished(string decisionId)
    {
        lock (_gate) _answeredPublished.Add(decisionId);
    }

    /// <summary>
    /// O agendamento da decisão permite acesso remoto. Sem agendamento (a decisão
    /// foi aberta de fora da fila) não há permissão a consultar, e a decisão não
    /// vai aos dispositivos.
    /// </summary>
    private bool IsRemoteAllowed(string? scheduleId)
    {
        // Missing schedule id or an unknown schedule both deny remote access.
        if (string.IsNullOrEmpty(scheduleId)) return false;
        return _schedules.Get(scheduleId)?.RemoteAccessAllowed ?? false;
    }

    private static RemoteDecisionRequested ToRequested(BatchDecisionRecord record)
        => new(
            record.DecisionId,
            record.AgentName,
            record.Title,
            record.Message,
            record.Options
                .Select(o => new RemoteDecisionOption(o.Id, o.Label))
                .ToList());

    private static RemoteDecisionAnswered ToAnswered(BatchDecisionRecord record)
        => new(
            record.DecisionId,
            record.AnswerOptionId ?? string.Empty,
            LabelOf(record),
            record.AnsweredBy ?? "um dispositivo");

    private static string LabelOf(BatchDecisionRecord record)
        => record.Options.FirstOrDefault(o => o.Id == record.AnswerOptionId)?.Label
           ?? record.AnswerOptionId
           ?? string.Empty;
}
