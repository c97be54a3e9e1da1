using BribeTo.Domain.Abstractions;

namespace BribeTo.Core.Scheduling;

/// <summary>
/// Job tracker <b>descartável</b> para execuções internas (pré-visualização,
/// execução avulsa): cada <c>Begin</c> devolve um Id NOVO — sem chave estável — e as
/// demais operações ignoram qualquer chamada. Não usar em execuções reais de
/// agendamento, que precisam de acompanhamento.
/// </summary>
public sealed class NullJobTracker : IJobTracker
{
    /// <summary>Instância única e sem estado: reutilizável por todos os chamadores.</summary>
    public static readonly NullJobTracker Instance = new();

    /// <summary>Devolve um Id de job novo a cada chamada; o Id não resolve job algum.</summary>
    public string Begin(string scheduleId, string reportName) => Guid.NewGuid().ToString("N");

    /// <summary>No-op (sem chave estável, nada a reconciliar).</summary>
    public void Update(string jobId, string step, int progressPercent) { }
    /// <summary>No-op (sem chave estável, nada a reconciliar).</summary>
    public void Complete(string jobId) { }
    /// <summary>No-op (sem chave estável, nada a reconciliar).</summary>
    public void Fail(string jobId, string reason) { }
}
