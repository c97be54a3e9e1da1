using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BribeTo.Core.Scheduling;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Entities;
using BribeTo.Persistence;

namespace BribeTo.Service;

/// <summary>
/// O laço do serviço: recupera os jobs interrompidos na subida e, a cada minuto, roda pelo
/// <see cref="SchedulerEngine"/> as ocorrências que o <see cref="CatchUpPlanner"/> dá como devidas,
/// gravando <c>LastRun</c> (ou <c>ProviderBlockedSince</c>), e a manutenção dos agentes.
/// </summary>
internal sealed class Worker : BackgroundService
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(60);

    private readonly ScheduleStore _schedules;
    private readonly SchedulerEngine _engine;
    private readonly StartupJobRecovery _recovery;
    private readonly AgentMaintenanceRunner _maintenance;
    private readonly IClock _clock;
    private readonly ILogger<Worker> _logger;
    private readonly TimeSpan _interval;
    private readonly HashSet<string> _discardsLogged = new(StringComparer.Ordinal);
    private readonly List<Task> _runs = [];

    public Worker(ScheduleStore schedules, SchedulerEngine engine, StartupJobRecovery recovery,
        AgentMaintenanceRunner maintenance, IClock clock, ILogger<Worker> logger, TimeSpan? interval = null)
    {
        _schedules = schedules;
        _engine = engine;
        _recovery = recovery;
        _maintenance = maintenance;
        _clock = clock;
        _logger = logger;
        _interval = interval ?? DefaultInterval;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            var recovered = _recovery.Recover();
            if (recovered > 0) _logger.LogWarning("{Count} job(s) interrompido(s) marcado(s) como falha.", recovered);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao recuperar os jobs interrompidos.");
        }

        using var timer = new PeriodicTimer(_interval);
        try
        {
            do
            {
                await TickAsync(stoppingToken).ConfigureAwait(false);
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        Task[] pending;
        lock (_runs) pending = [.. _runs];
        await Task.WhenAll(pending).ConfigureAwait(false);
    }

    private async Task TickAsync(CancellationToken ct)
    {
        try
        {
            foreach (var schedule in _schedules.GetAll())
            {
                var plan = CatchUpPlanner.Plan(schedule, _clock.UtcNow);
                if (plan.Discarded && _discardsLogged.Add($"{schedule.Id}|{plan.Occurrence:o}"))
                    _logger.LogWarning("Agente '{Name}': {Reason}", schedule.Name, plan.Reason);
                if (!plan.ShouldRun || plan.Occurrence is not { } occurrence || _engine.IsRunning(schedule.Id)) continue;
                _logger.LogInformation("Agente '{Name}': {Reason}", schedule.Name, plan.Reason);
                var run = RunAsync(schedule, occurrence, ct);
                lock (_runs)
                {
                    _runs.RemoveAll(t => t.IsCompleted);
                    _runs.Add(run);
                }
            }
            await _maintenance.RunDueAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogError(ex, "Falha no ciclo do agendador; seguindo.");
        }
    }

    private async Task RunAsync(Schedule schedule, DateTimeOffset occurrence, CancellationToken ct)
    {
        try
        {
            await _engine.RunAsync(schedule, occurrence, ct).ConfigureAwait(false);
            Record(schedule.Id, s =>
            {
                s.LastRun = occurrence;
                s.ProviderBlockedSince = null;
            });
        }
        catch (ProviderBlockedException ex)
        {
            _logger.LogWarning("{Message}", ex.Message);
            Record(schedule.Id, s => s.ProviderBlockedSince ??= _clock.UtcNow);
        }
        catch (ScheduleBusyException)
        {
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Falha ao executar o agente '{Name}'.", schedule.Name);
        }
    }

    /// <summary>Relê o agendamento (pode ter sido editado durante a execução) e grava a mudança.</summary>
    private void Record(string scheduleId, Action<Schedule> change)
    {
        if (_schedules.Get(scheduleId) is not { } current) return;
        change(current);
        _schedules.Upsert(current);
    }
}
