using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BribeTo.Core.Scheduling;
using BribeTo.Domain.Entities;
using BribeTo.Persistence;
using BribeTo.Pipeline;

namespace BribeTo.Service;

/// <summary>
/// Watcher de pasta: monitora o <b>Rascunho</b> de cada agendamento com a
/// supervisão ligada e roda o ciclo assim que aparece arquivo novo — com o
/// debounce de <c>FolderWatchTimeoutMinutes</c> (o timer é REINICIADO a cada
/// mudança, então um ciclo por rajada, inclusive durante uma geração longa).
/// Mora no SERVIÇO: é ele quem roda o loop com a máquina desassistida. A guarda
/// <see cref="IReportContextProvider"/> é resolvida A CADA disparo, não só ao
/// montar o watcher.
/// </summary>
internal sealed class DraftsFolderWatcher : BackgroundService
{
    private static readonly TimeSpan RebuildInterval = TimeSpan.FromSeconds(60);

    private readonly ScheduleStore _schedules;
    private readonly IReportJobRunner _runner;
    private readonly IReportContextProvider _context;
    private readonly ILogger<DraftsFolderWatcher> _logger;

    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Timer> _timers = new(StringComparer.Ordinal);
    private readonly System.Threading.Lock _gate = new();
    private CancellationToken _stopping;

    public DraftsFolderWatcher(
        ScheduleStore schedules,
        IReportJobRunner runner,
        IReportContextProvider context,
        ILogger<DraftsFolderWatcher> logger)
    {
        _schedules = schedules;
        _runner = runner;
        _context = context;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _stopping = stoppingToken;
        _logger.LogInformation("Monitoramento de pasta de Rascunho iniciado.");

        // Rebuild runs once immediately, then every 60 seconds, so schedule edits and recreated
        // folders are picked up within a minute.
        using var timer = new PeriodicTimer(RebuildInterval);
        do
        {
            Rebuild();
        }
        while (await WaitForNextTickAsync(timer, stoppingToken).ConfigureAwait(false));
        // Reached once the wait returns false, including on cancellation, so watchers and pending
        // debounce timers are always torn down.
        DisposeAll();
    }

    /// <summary>
    /// Alinha os watchers ao estado do schedules.json: habilitados com pasta que
    /// existe ganham watcher (novos, trocados ou pastas recriadas — a rotina roda
    /// a cada 60s); o resto é desmontado.
    /// </summary>
    private void Rebuild()
    {
        try
        {
            // Duplicate schedule ids keep only the first entry, so one id never gets two watchers.
            var wanted = _schedules.GetAll()
                .Where(s => s.FolderWatchEnabled && !string.IsNullOrWhiteSpace(s.DraftsPath)
                            && Directory.Exists(s.DraftsPath))
                .GroupBy(s => s.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            lock (_gate)
            {
                // Copied to a list because disposing removes entries from the dictionary being
                // iterated.
                foreach (var id in _watchers.Keys.Where(id => !wanted.ContainsKey(id)).ToList())
                {
                    DisposeWatcherNoLock(id);
                }

                foreach (var (id, schedule) in wanted)
                {
                    // Path comparison ignores case and trailing separators, so "C:\A\" and "c:\a"
                    // keep the existing watcher.
                    if (_watchers.TryGetValue(id, out var existing)
                        && SamePath(existing.Path, schedule.DraftsPath!))
                        continue; // já monitorando a mesma pasta

                    DisposeWatcherNoLock(id); // pasta trocada
                    StartWatcherNoLock(id, schedule.DraftsPath!);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falha ao (re)montar o monitoramento de pastas de Rascunho.");
        }
    }

    private void StartWatcherNoLock(string scheduleId, string folder)
    {
        FileSystemWatcher? watcher = null;
        try
        {
            watcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                               | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            watcher.Created += (_, e) => OnChange(scheduleId, e);
            watcher.Renamed += (_, e) => OnChange(scheduleId, e);
            watcher.Changed += (_, e) => OnChange(scheduleId, e);
            // Raising is enabled last, after handlers are attached, and the watcher is stored only
            // if construction succeeded.
            watcher.EnableRaisingEvents = true;
            _watchers[scheduleId] = watcher;
        }
        catch (Exception)
        {
            // Pasta sumiu ou sem permissão entre o Exists e o monitoramento: tenta no próximo ciclo,
            // sem deixar aberto o watcher já criado.
            watcher?.Dispose();
        }
    }

    private void OnChange(string scheduleId, FileSystemEventArgs e)
    {
        if (!IsRelevantChange(e.Name)) return;

        var schedule = _schedules.Get(scheduleId);
        if (schedule is null || !schedule.FolderWatchEnabled) return;
        // Out-of-range settings are forced into 1 to 60 minutes; 0 becomes 1 and 90 becomes 60.
        var minutes = Math.Clamp(schedule.FolderWatchTimeoutMinutes, 1, 60);

        lock (_gate)
        {
            if (!_timers.TryGetValue(scheduleId, out var timer))
            {
                // One timer per schedule, reused across bursts; its callback starts the run
                // without awaiting it, and a failure before the run's own handling is logged.
                timer = new Timer(_ => RunAsync(scheduleId).ContinueWith(t => _logger.LogWarning(t.Exception,
                    "Falha ao processar pela pasta de Rascunho do agendamento '{Id}'.", scheduleId), TaskContinuationOptions.OnlyOnFaulted));
                _timers[scheduleId] = timer;
            }
            // Cada mudança reseta o debounce: uma rajada gera UM ciclo, depois do silêncio.
            timer.Change(TimeSpan.FromMinutes(minutes), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Filtra os eventos da pasta: as pastas <c>Processados</c> em qualquer nível,
    /// temporários do Word (<c>~$</c>), nomes iniciados por <c>_</c> ou <c>.</c>
    /// e arquivos <c>.tmp</c> não disparam ciclo.
    /// </summary>
    internal static bool IsRelevantChange(string relativeName)
    {
        if (string.IsNullOrWhiteSpace(relativeName)) return false;
        // Both separator kinds are split so nested names like "sub/Processados/x.docx" are
        // filtered at any depth.
        var parts = relativeName.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p.Equals("Processados", StringComparison.OrdinalIgnoreCase)))
            return false;
        // Safe after the whitespace check: a name made only of separators would yield no parts.
        var last = parts[^1];
        return !last.StartsWith('_') && !last.StartsWith("~$", StringComparison.Ordinal)
               && !last.StartsWith('.') && !last.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase);
    }

    private async Task RunAsync(string scheduleId)
    {
        var schedule = _schedules.Get(scheduleId);
        // Re-read at fire time because the schedule may have been disabled or removed during the
        // debounce.
        if (schedule is null || !schedule.FolderWatchEnabled) return;

        // A guarda de contexto, no MOMENTO do disparo — usa o resolvedor
        // configurado no host.
        if (_context.Resolve(schedule) is null) return;

        try
        {
            // The service stop token is passed so a run started by the watcher is cancelled on
            // shutdown.
            await _runner.RunAsync(schedule, DateTimeOffset.Now, _stopping).ConfigureAwait(false);
        }
        catch (ScheduleBusyException)
        {
            // Outro ciclo do MESMO agendamento segue rodando (vindo da agenda ou de
            // outro watcher): este disparo passou.
        }
        catch (ProviderBlockedException)
        {
            // Provedor em cooldown: não é erro, só espera o turno seguinte.
        }
        catch (OperationCanceledException)
        {
            // Desligamento do serviço.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falha ao processar pela pasta de Rascunho de '{Name}'.", schedule.Name);
        }
    }

    private static bool SamePath(string a, string b)
        => string.Equals(a?.TrimEnd('\\', '/'), b?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    private void DisposeWatcherNoLock(string scheduleId)
    {
        if (!_watchers.Remove(scheduleId, out var watcher)) return;
        watcher.EnableRaisingEvents = false;
        watcher.Dispose();
    }

    private void DisposeAll()
    {
        lock (_gate)
        {
            foreach (var id in _watchers.Keys.ToList())
                DisposeWatcherNoLock(id);
            // Timers are disposed without waiting, so a callback already in flight may still run.
            foreach (var timer in _timers.Values)
                timer.Dispose();
            _timers.Clear();
        }
    }

    private static async Task<bool> WaitForNextTickAsync(PeriodicTimer timer, CancellationToken stoppingToken)
    {
        try
        {
            return await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the loop normally instead of faulting the hosted service.
            return false;
        }
    }
}
