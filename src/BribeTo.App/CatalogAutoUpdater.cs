/*
 * Refreshes, in the background, the template catalog of every schedule whose report context can be
 * resolved. It is gated by a settings flag and limited to one run at a time through an interlocked
 * flag. Rebuild returns at once. Failures are logged per schedule or for the whole run and never
 * reach the caller.
 */
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Logging;
using BribeTo.Persistence;
using BribeTo.Pipeline;

namespace BribeTo.App;

/// <summary>
/// Mantém em dia, em segundo plano, o catálogo dos modelos de cada agente configurado (a IA só é
/// chamada quando a pasta de modelos mudou). Liga/desliga nas Configurações.
/// </summary>
public sealed class CatalogAutoUpdater
{
    /// <summary>
    /// Any stored value except "false" (case-insensitive), including a missing one, counts as
    /// enabled.
    /// </summary>
    private const string SettingKey = "catalog_auto_update";

    private readonly ScheduleStore _schedules;
    private readonly IReportContextProvider _contexts;
    private readonly ReportComposer _composer;
    private readonly SettingsStore _settings;
    private readonly IAppLogger _logger;
    /// <summary>
    /// 0 means idle and 1 means a run is in progress. It is claimed in Rebuild and released in the
    /// background task's finally block.
    /// </summary>
    private int _running;

    public CatalogAutoUpdater(ScheduleStore schedules, IReportContextProvider contexts, ReportComposer composer,
        SettingsStore settings, IAppLogger logger)
    {
        _schedules = schedules ?? throw new ArgumentNullException(nameof(schedules));
        _contexts = contexts ?? throw new ArgumentNullException(nameof(contexts));
        _composer = composer ?? throw new ArgumentNullException(nameof(composer));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Ligado, salvo se o usuário desligou.</summary>
    public bool IsEnabled => !string.Equals(_settings.Get(SettingKey), "false", StringComparison.OrdinalIgnoreCase);

    public void SetEnabled(bool enabled) => _settings.Set(SettingKey, enabled ? "true" : "false");

    /// <summary>Dispara a atualização e volta na hora; uma por vez, e nunca lança.</summary>
    public void Rebuild()
    {
        try
        {
            // Exchange returns the previous value: a 1 means another run is active, so this call
            // is dropped, not queued. A disabled flag returns before the flag is claimed. If
            // reading the setting throws, nothing starts.
            if (!IsEnabled || Interlocked.Exchange(ref _running, 1) == 1) return;
        }
        catch (Exception)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var schedule in _schedules.GetAll())
                {
                    // Schedules without a resolvable context are skipped silently.
                    if (_contexts.Resolve(schedule) is not { } context) continue;
                    // A catch per schedule lets one failing agent be logged while the loop goes on
                    // with the rest.
                    try
                    {
                        await _composer.RefreshCatalogAsync(context, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning($"Catálogo do agente '{schedule.Name}' não atualizado: {ex.Message}", "catalogo", schedule.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warning($"Atualização dos catálogos interrompida: {ex.Message}", "catalogo");
            }
            finally
            {
                // Released in finally so that a later Rebuild can run even after an exception.
                Interlocked.Exchange(ref _running, 0);
            }
        });
    }
}
