using BribeTo.Domain;
using BribeTo.Domain.Entities;

namespace BribeTo.Core.Scheduling;

/// <summary>
/// As ocorrências de um agendamento (diário, semanal ou mensal, às <c>TimeOfDay</c> no horário
/// local). Um <c>DayOfMonth</c> além do fim do mês cai no último dia dele.
/// </summary>
public static class OccurrenceCalculator
{
    /// <summary>A ocorrência mais recente em ou antes de <paramref name="now"/>; null quando não há.</summary>
    public static DateTimeOffset? MostRecentOccurrence(Schedule schedule, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        var day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, TimeZoneInfo.Local).DateTime);
        // Um mês e um dia para trás cobrem qualquer periodicidade.
        for (var i = 0; i <= 32; i++, day = day.AddDays(-1))
        {
            if (SlotOn(schedule, day) is { } slot && slot <= now) return slot;
        }
        return null;
    }

    /// <summary>Quantas ocorrências há depois de <paramref name="from"/> até <paramref name="to"/>.</summary>
    public static int CountOccurrences(Schedule schedule, DateTimeOffset from, DateTimeOffset to)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        var count = 0;
        var last = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(to, TimeZoneInfo.Local).DateTime);
        for (var day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(from, TimeZoneInfo.Local).DateTime); day <= last; day = day.AddDays(1))
        {
            if (SlotOn(schedule, day) is { } slot && slot > from && slot <= to) count++;
        }
        return count;
    }

    private static DateTimeOffset? SlotOn(Schedule schedule, DateOnly day)
    {
        var due = schedule.Periodicity switch
        {
            SchedulePeriodicity.Daily => true,
            SchedulePeriodicity.Weekly => schedule.DaysOfWeek.Contains(day.DayOfWeek),
            SchedulePeriodicity.Monthly =>
                day.Day == Math.Clamp(schedule.DayOfMonth, 1, DateTime.DaysInMonth(day.Year, day.Month)),
            _ => false,
        };
        if (!due) return null;
        var local = day.ToDateTime(schedule.TimeOfDay);
        return new DateTimeOffset(local, TimeZoneInfo.Local.GetUtcOffset(local));
    }
}
