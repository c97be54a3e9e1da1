using System.Globalization;
using BribeTo.Core.Scheduling;
using BribeTo.Domain;
using BribeTo.Domain.Entities;
using BribeTo.Domain.Logging;
using BribeTo.Persistence;
using BribeTo.Pipeline;
using BribeTo.Presentation;
using BribeTo.Remote.Contract;
using BribeTo.RemoteAccess;
using Microsoft.Extensions.Logging;

namespace BribeTo.Service;

/// <summary>O que o celular lê: agentes com acesso remoto, jobs, registros e contagens.</summary>
internal sealed class ScheduleReadModelAdapter(ScheduleStore schedules, JobStore jobs, LogStore logs) : IRemoteReadModel
{
    public Task<IReadOnlyList<RemoteScheduleDto>> ListSchedulesAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.Now;
        IReadOnlyList<RemoteScheduleDto> list = schedules.GetAll().Where(s => s.RemoteAccessAllowed)
            .Select(s => new RemoteScheduleDto(s.Id, s.Name, s.Specialty, s.Active, s.Periodicity.ToString(),
                s.Active && NextOccurrence(s, now) is { } next ? next.ToString("o", CultureInfo.InvariantCulture) : "",
                s.LastRun?.ToString("o", CultureInfo.InvariantCulture) ?? "", true))
            .ToList();
        return Task.FromResult(list);
    }

    /// <summary>A primeira ocorrência depois de agora (no máximo um mês e um dia à frente).</summary>
    private static DateTimeOffset? NextOccurrence(Schedule schedule, DateTimeOffset now)
    {
        for (var days = 1; days <= 32; days++)
            if (OccurrenceCalculator.MostRecentOccurrence(schedule, now.AddDays(days)) is { } slot && slot > now) return slot;
        return null;
    }

    public Task<IReadOnlyList<RemoteJobDto>> ListJobsAsync(CancellationToken cancellationToken)
    {
        var names = schedules.GetAll().ToDictionary(s => s.Id, s => s.Name);
        var finished = jobs.GetByStatus(JobStatus.Completed).Concat(jobs.GetByStatus(JobStatus.Failed))
            .OrderByDescending(j => j.FinishedAt).Take(20);
        IReadOnlyList<RemoteJobDto> list = jobs.GetUnfinished().Concat(finished)
            .Select(j => new RemoteJobDto(j.Id, j.ScheduleId ?? "", names.GetValueOrDefault(j.ScheduleId ?? "", ""),
                j.Status.ToString(), j.CurrentStep, j.ProgressPercent,
                (j.StartedAt ?? j.CreatedAt).ToString("o", CultureInfo.InvariantCulture),
                j.FinishedAt?.ToString("o", CultureInfo.InvariantCulture)))
            .ToList();
        return Task.FromResult(list);
    }

    public Task<IReadOnlyList<RemoteLogDto>> ListLogsAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<RemoteLogDto> list = logs.Query(new LogQuery(Limit: 50))
            .Select(e => new RemoteLogDto(e.Timestamp.ToString("o", CultureInfo.InvariantCulture), e.Level.ToString(), e.Action, e.Message))
            .ToList();
        return Task.FromResult(list);
    }

    public Task<RemoteStatsDto> GetStatsAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new RemoteStatsDto(jobs.CountByStatus(JobStatus.Running), jobs.CountByStatus(JobStatus.Completed),
            jobs.CountByStatus(JobStatus.Failed), schedules.GetAll().Count));
}

/// <summary>
/// Disparo pelo celular: nunca lança; a execução segue em segundo plano (o relay espera 30 s, menos
/// que uma execução) e o desfecho fica no log.
/// </summary>
internal sealed class ScheduleTriggerAdapter(ScheduleStore schedules, IReportJobRunner runner, IReportContextProvider contexts,
    ILogger<ScheduleTriggerAdapter>? logger = null) : IRemoteTrigger
{
    private readonly HashSet<string> _running = new(StringComparer.Ordinal);

    public Task<RemoteTriggerResult> TriggerAsync(string scheduleId, CancellationToken cancellationToken)
    {
        try
        {
            if (schedules.Get(scheduleId) is not { } schedule) return Task.FromResult(RemoteTriggerResult.NotFound);
            if (!schedule.RemoteAccessAllowed) return Task.FromResult(RemoteTriggerResult.NotAllowed);
            if (contexts.Resolve(schedule) is null) return Task.FromResult(RemoteTriggerResult.Error);
            lock (_running)
            {
                if (!_running.Add(scheduleId)) return Task.FromResult(RemoteTriggerResult.Busy);
            }
            _ = Task.Run(() => RunAsync(schedule));
            return Task.FromResult(RemoteTriggerResult.Started);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Falha ao disparar o agente {Id} pelo celular.", scheduleId);
            return Task.FromResult(RemoteTriggerResult.Error);
        }
    }

    private async Task RunAsync(Schedule schedule)
    {
        try
        {
            await runner.RunAsync(schedule, DateTimeOffset.Now, CancellationToken.None).ConfigureAwait(false);
        }
        catch (ScheduleBusyException ex)
        {
            logger?.LogInformation("{Message}", ex.Message);
        }
        catch (ProviderBlockedException ex)
        {
            logger?.LogWarning("{Message}", ex.Message);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Falha na execução do agente '{Name}' disparada pelo celular.", schedule.Name);
        }
        finally
        {
            lock (_running) _running.Remove(schedule.Id);
        }
    }
}

/// <summary>A senha de configuração do celular confere com a do app (personalizada ou a do dia).</summary>
internal sealed class ConfigPasswordVerifierAdapter(ConfigAccessService access) : IConfigPasswordVerifier
{
    public bool Verify(string attempt) => access.Verify(attempt);
}
