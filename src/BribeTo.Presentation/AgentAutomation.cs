namespace BribeTo.Presentation;

/// <summary>Modo de automação de um agente (ver <see cref="AgentStatusView.StateOf"/>); Falha marca a última execução malsucedida.</summary>
public enum AgentAutomation
{
    Manual,
    Scheduled,
    Watching,
    ScheduledAndWatching,
    Falha,
}
