using BribeTo.Remote.Contract;

namespace BribeTo.RemoteAccess;

/// <summary>Feed de saída das decisões remotas (pedidas e respondidas) a publicar.</summary>
public interface IRemoteDecisionFeed
{
    /// <summary>
    /// Items stay listed until marked published, so they are broadcast again until marked.
    /// </summary>
    IReadOnlyList<RemoteDecisionRequested> PendingToBroadcast();
    IReadOnlyList<RemoteDecisionAnswered> AnsweredToBroadcast();
    /// <summary>
    /// Marks by decision id; requested and answered states are tracked separately.
    /// </summary>
    void MarkRequestedPublished(string decisionId);
    void MarkAnsweredPublished(string decisionId);
}
