namespace BribeTo.Core.Scheduling;

/// <summary>
/// Execução PULADA: o mesmo agendamento já roda em outro processo (app e serviço
/// ativos ao mesmo tempo). Fica para o próximo ciclo.
/// </summary>
public sealed class ScheduleBusyException : Exception
{
    /// <param name="scheduleName">Nome do agendamento (mensagem).</param>
    public ScheduleBusyException(string scheduleName)
        : base($"Execução de '{scheduleName}' pulada: já está em execução em outro processo (app/serviço). Será retomada no próximo ciclo.") { }
}
