/*
 * Builds and parses the messages of the remote decision lifecycle. Request and answer payloads are
 * serialized to JSON inside a RemoteEvent tagged with the matching RemoteEventType, and the Parse
 * methods reverse that by encoding PayloadJson as UTF-8 and deserializing it. AnswerCommand wraps
 * an option chosen on the client as an AnswerDecision command. The caller supplies seq, timestamp
 * and commandId; nothing here assigns them.
 */
using System.Text;

namespace BribeTo.Remote.Contract;

/// <summary>
/// Construtores canónicos para o ciclo de vida de decisão remota.
/// </summary>
public static class RemoteDecisions
{
    /// <summary>
    /// seq and timestamp pass through unchanged, so the caller decides the ordering and timing of
    /// the event.
    /// </summary>
    public static RemoteEvent RequestedEvent(
        long seq,
        RemoteDecisionRequested payload,
        DateTimeOffset timestamp)
    {
        return new RemoteEvent(
            seq,
            RemoteEventType.DecisionRequested,
            RemoteJson.Serialize(payload),
            timestamp);
    }

    public static RemoteEvent AnsweredEvent(
        long seq,
        RemoteDecisionAnswered payload,
        DateTimeOffset timestamp)
    {
        return new RemoteEvent(
            seq,
            RemoteEventType.DecisionAnswered,
            RemoteJson.Serialize(payload),
            timestamp);
    }

    /// <summary>
    /// The event's Type is not read, so the caller must pick the parser that matches the event it
    /// holds.
    /// </summary>
    public static RemoteDecisionRequested ParseRequested(RemoteEvent remoteEvent)
    {
        ArgumentNullException.ThrowIfNull(remoteEvent);
        return RemoteJson.Deserialize<RemoteDecisionRequested>(
            Encoding.UTF8.GetBytes(remoteEvent.PayloadJson));
    }

    public static RemoteDecisionAnswered ParseAnswered(RemoteEvent remoteEvent)
    {
        ArgumentNullException.ThrowIfNull(remoteEvent);
        return RemoteJson.Deserialize<RemoteDecisionAnswered>(
            Encoding.UTF8.GetBytes(remoteEvent.PayloadJson));
    }

    /// <summary>Cliente → agente: resposta escolhida para uma decisão pendente.</summary>
    public static RemoteCommand AnswerCommand(
        string commandId,
        string decisionId,
        string optionId)
    {
        // The decision id and the chosen option id fill the command's third and fourth positions.
        return new RemoteCommand(
            commandId,
            RemoteCommandType.AnswerDecision,
            decisionId,
            optionId);
    }
}
