using BribeTo.Domain;
using BribeTo.Domain.Entities;

namespace BribeTo.Core.Scheduling;

/// <summary>
/// Plano de recuperação de atraso de um agendamento.
/// </summary>
public sealed record CatchUpPlan
{
    /// <summary><c>true</c> quando deve executar agora (atraso recuperável).</summary>
    public required bool ShouldRun { get; init; }

    /// <summary>Ocorrência a ser executada (mais recente atrasada); <c>null</c> se não há.</summary>
    public DateTimeOffset? Occurrence { get; init; }

    /// <summary>Quantas ocorrências entre <c>LastRun</c> e hoje foram coalescidas em uma execução.</summary>
    public int MissedCount { get; init; }

    /// <summary><c>true</c> quando a ocorrência ficou fora da janela e foi descartada.</summary>
    public bool Discarded { get; init; }

    /// <summary>Motivo legível (para log/relatório).</summary>
    public required string Reason { get; init; }
}

/// <summary>
/// <para>Recuperação de atraso configurável por agendamento e por TIPO:</para>
/// <list type="bullet">
///   <item><description>diária: cobre atrasos de até 2 dias;</description></item>
///   <item><description>semanal: até 8 dias;</description></item>
///   <item><description>mensal: até 35 dias;</description></item>
///   <item><description>demais: até 7 dias.</description></item>
/// </list>
/// <para>Regra: se já houve execução após a ocorrência mais recente, está em dia;
/// senão, dentro da janela recupera UMA vez (coalesce todas as ocorrências perdidas);
/// fora da janela descarta e registra — exceto quando o provedor está bloqueado, caso
/// em que a ocorrência continua devida.</para>
/// </summary>
public static class CatchUpPlanner
{
    /// <summary>
    /// Janela padrão por tipo de agendamento: diária 2 dias, semanal 8 dias,
    /// mensal 35 dias, demais 7 dias.
    /// </summary>
    /// <param name="periodicity">Periodicidade do agendamento.</param>
    public static int DefaultWindowDays(SchedulePeriodicity periodicity)
        => periodicity switch
        {
            SchedulePeriodicity.Daily => 2,
            SchedulePeriodicity.Weekly => 8,
            SchedulePeriodicity.Monthly => 35,
            _ => 7
        };

    /// <summary>
    /// Janela efetiva: a padrão por tipo, OU a explícita do próprio agendamento
    /// (sempre que <c>CatchUpWindowDaysOverride</c> seja positivo).
    /// </summary>
    /// <param name="schedule">Agendamento a auditar.</param>
    /// <exception cref="ArgumentNullException"><paramref name="schedule"/> é nulo.</exception>
    public static int EffectiveWindowDays(Schedule schedule)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        // Only a positive override wins; null, zero or negative fall back to the per-periodicity
        // default.
        return schedule.CatchUpWindowDaysOverride is > 0
            ? schedule.CatchUpWindowDaysOverride.Value
            : DefaultWindowDays(schedule.Periodicity);
    }

    /// <summary>
    /// Monta o plano: recupera UMA vez a ocorrência mais recente ainda não executada
    /// e dentro da janela (ocorrências anteriores são coalescidas); descarta fora da
    /// janela (salvo provedor bloqueado); nunca reexecuta o que já rodou.
    /// </summary>
    /// <param name="schedule">Agendamento a auditar.</param>
    /// <param name="now">Instante de referência (UTC).</param>
    /// <exception cref="ArgumentNullException"><paramref name="schedule"/> é nulo.</exception>
    public static CatchUpPlan Plan(Schedule schedule, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(schedule);

        if (!schedule.Active)
            return new CatchUpPlan { ShouldRun = false, Reason = "Agendamento inativo." };

        var mostRecent = OccurrenceCalculator.MostRecentOccurrence(schedule, now);
        if (mostRecent is null)
            return new CatchUpPlan { ShouldRun = false, Reason = "Sem ocorrência aplicável." };

        // A run at or after the most recent occurrence means it is already covered, so it is never
        // re-run even if earlier occurrences were missed.
        if (schedule.LastRun is { } last && last >= mostRecent.Value)
            return new CatchUpPlan { ShouldRun = false, Occurrence = mostRecent, Reason = "Em dia." };

        var window = EffectiveWindowDays(schedule);
        // Lateness is measured from the most recent occurrence, not the oldest missed one, so a
        // long outage still runs if the latest slot is within the window.
        var behind = now - mostRecent.Value;
        // The count is worked out before the window check so discarded plans also report how many
        // occurrences were lost.
        var missed = CountMissed(schedule, now, mostRecent.Value, window);

        // Fora da janela: descarta, a menos que o provedor esteja bloqueado (a
        // ocorrência continua devida até o provedor voltar).
        if (behind > TimeSpan.FromDays(window) && schedule.ProviderBlockedSince is null)
            return new CatchUpPlan
            {
                ShouldRun = false,
                Occurrence = mostRecent,
                MissedCount = missed,
                Discarded = true,
                Reason = $"Ocorrência de {mostRecent.Value:dd/MM/yyyy HH:mm} descartada por exceder a janela de {window} dias."
            };

        // The suffix only appears when more than one occurrence was merged; e.g. 3 missed daily
        // runs read "(3 ocorrências coalescidas em 1)".
        var coalesced = missed > 1 ? $" ({missed} ocorrências coalescidas em 1)" : string.Empty;
        return new CatchUpPlan
        {
            ShouldRun = true,
            Occurrence = mostRecent,
            MissedCount = missed,
            Reason = $"Recuperando execução de {mostRecent.Value:dd/MM/yyyy HH:mm}{coalesced}."
        };
    }

    /// <summary>
    /// Número de ocorrências em atraso a coalescer: as ocorridas desde a última
    /// execução (ou desde o início da janela), no mínimo 1.
    /// </summary>
    private static int CountMissed(Schedule schedule, DateTimeOffset now, DateTimeOffset mostRecent, int windowDays)
    {
        // With no previous run the count starts at the window's start, so a daily schedule with a
        // 2-day window counts at most about two occurrences.
        var from = schedule.LastRun ?? (now - TimeSpan.FromDays(windowDays));
        // The floor of 1 covers the case where the counter finds nothing in the range, since the
        // plan always runs at least the most recent occurrence.
        return Math.Max(OccurrenceCalculator.CountOccurrences(schedule, from, now), 1);
    }
}
