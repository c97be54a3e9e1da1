namespace BribeTo.Remote.Contract;

/// <summary>
/// Payload do evento canónico DecisionRequested (D10 da spec .NET — ADR-007 D3).
/// </summary>
public sealed record RemoteDecisionRequested(
    string DecisionId,
    string AgentName,
    string Title,
    string Message,
    IReadOnlyList<RemoteDecisionOption> Options);
