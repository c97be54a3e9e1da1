using BribeTo.Remote.Contract;

namespace BribeTo.RemoteAccess;

/// <summary>Aplica a resposta do celular a uma decisão pendente.</summary>
public interface IRemoteDecisionApplier
{
    /// <summary>Retorna a decisão respondida, ou <c>null</c> se não encontrada.</summary>
    RemoteDecisionAnswered? Apply(string decisionId, string optionId);
}
