using BribeTo.Domain;
using BribeTo.Domain.Entities;

namespace BribeTo.Presentation;

/// <summary>
/// Traduz o estado da automação do agente em dados prontos para a UI:
/// manual, no horário, monitorando a pasta ou ambos. Pura (sem IO).
/// </summary>
public static class AgentStatusView
{
    /// <summary>Em qual modo de automação o agente está, olhando só os dois toggles do agendamento.</summary>
    public static AgentAutomation StateOf(Schedule schedule)
    {
        ArgumentNullException.ThrowIfNull(schedule);

        // Only the two toggles decide the mode; any other field of the schedule is ignored, and
        // both off falls back to Manual.
        return (schedule.Active, schedule.FolderWatchEnabled) switch
        {
            (true, true) => AgentAutomation.ScheduledAndWatching,
            (true, false) => AgentAutomation.Scheduled,
            (false, true) => AgentAutomation.Watching,
            _ => AgentAutomation.Manual,
        };
    }

    /// <summary>Rótulo curto para a interface (ao lado do ícone).</summary>
    public static string Label(Schedule schedule) => StateOf(schedule) switch
    {
        AgentAutomation.Scheduled => "No horário",
        AgentAutomation.Watching => "Monitorando pasta",
        AgentAutomation.ScheduledAndWatching => "Horário + pasta",
        _ => "Manual",
    };

    /// <summary>Texto explicativo para a dica (hover / tooltip) do ícone.</summary>
    public static string Tooltip(Schedule schedule) => StateOf(schedule) switch
    {
        AgentAutomation.Scheduled => "Dispara automaticamente no horário agendado.",
        AgentAutomation.Watching => "Processa sozinho ao detectar arquivos na pasta de Rascunho. Não dispara no horário.",
        AgentAutomation.ScheduledAndWatching => "Dispara no horário e também ao detectar arquivos na pasta de Rascunho.",
        _ => "Só roda quando você clica em \"Iniciar agora\" (ou pelo celular, se permitido).",
    };

    /// <summary>Descrição por agente para o card (especialidade + agenda/monitoramento).</summary>
    public static string Subtitle(Schedule schedule)
    {
        ArgumentNullException.ThrowIfNull(schedule);

        // Specialty always comes first, even when empty, so the card reads "specialty · schedule ·
        // folder" in that order.
        var parts = new List<string> { schedule.Specialty };
        if (schedule.Active)
        {
            // TimeOfDay is formatted with escaped colon, e.g. 09:05 renders as "Diário às 09:05".
            parts.Add($"{PeriodicityLabel(schedule.Periodicity)} às {schedule.TimeOfDay:HH\\:mm}");
        }

        if (schedule.FolderWatchEnabled)
        {
            // Active and folder watch are independent, so both parts can appear, e.g. "X · Semanal
            // às 08:00 · Monitora Rascunho (30 min)".
            parts.Add($"Monitora Rascunho ({schedule.FolderWatchTimeoutMinutes} min)");
        }

        // "Manual" is added only when neither automation part was added, keeping the subtitle
        // consistent with StateOf.
        if (!schedule.Active && !schedule.FolderWatchEnabled)
        {
            parts.Add("Manual");
        }

        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Unknown periodicity values fall back to the enum name instead of throwing.
    /// </summary>
    private static string PeriodicityLabel(SchedulePeriodicity periodicity) => periodicity switch
    {
        SchedulePeriodicity.Daily => "Diário",
        SchedulePeriodicity.Weekly => "Semanal",
        SchedulePeriodicity.Monthly => "Mensal",
        _ => periodicity.ToString(),
    };
}
