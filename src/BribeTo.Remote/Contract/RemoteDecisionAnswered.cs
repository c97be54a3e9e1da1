namespace BribeTo.Remote.Contract;

/// <summary>
/// Payload do evento canónico DecisionAnswered.
/// </summary>
public sealed record RemoteDecisionAnswered(
    string DecisionId,
    string AnswerOptionId,
    string AnswerLabel,
    string AnsweredBy);
