namespace BribeTo.Remote.Contract;

/// <summary>
/// Payload do evento canónico DecisionRequested.
/// </summary>
public sealed record RemoteDecisionRequested(
    string DecisionId,
    string AgentName,
    string Title,
    string Message,
    IReadOnlyList<RemoteDecisionOption> Options);
