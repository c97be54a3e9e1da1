using System.Collections.Concurrent;
using BribeTo.Domain.Entities;

namespace BribeTo.Core.Scheduling;

/// <summary>
/// Roda as ocorrências pelo <see cref="IReportJobRunner"/> com no máximo <c>maxConcurrent</c>
/// execuções ao mesmo tempo e uma por agendamento; o resultado de cada uma volta a quem pediu.
/// </summary>
public sealed class SchedulerEngine(IReportJobRunner runner, int maxConcurrent)
{
    private readonly IReportJobRunner _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    private readonly SemaphoreSlim _slots = new(Math.Max(1, maxConcurrent));
    private readonly ConcurrentDictionary<string, byte> _running = new(StringComparer.Ordinal);

    public bool IsRunning(string scheduleId) => _running.ContainsKey(scheduleId);

    /// <exception cref="ScheduleBusyException">O agendamento já está rodando aqui.</exception>
    public async Task RunAsync(Schedule schedule, DateTimeOffset occurrence, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(schedule);
        if (!_running.TryAdd(schedule.Id, 0)) throw new ScheduleBusyException(schedule.Name);
        try
        {
            await _slots.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await _runner.RunAsync(schedule, occurrence, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _slots.Release();
            }
        }
        finally
        {
            _running.TryRemove(schedule.Id, out _);
        }
    }
}
