namespace BribeTo.Domain.Decisions;

/// <summary>Ciclo de vida de uma decisão: pendente até receber a resposta.</summary>
public enum BatchDecisionStatus
{
    /// <summary>
    /// A decision has only these two states, with no expired or canceled state.
    /// </summary>
    Pending,
    Answered,
}
