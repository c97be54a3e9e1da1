using Microsoft.Extensions.Logging;
using BribeTo.AI;
using BribeTo.Domain;
using BribeTo.Domain.Entities;
using BribeTo.Persistence;
using BribeTo.Pipeline;
using BribeTo.Security.Abstractions;

namespace BribeTo.Service;

/// <summary>
/// Roda a CONSOLIDAÇÃO em segundo plano, sem ninguém na janela: a cada
/// ciclo do loop, para cada agendamento ativo que tem <b>aprendizado do
/// agente ligado</b>, consolida a persona daquela especialidade e
/// lhe aplica a memória de contexto acumulada dos relatórios. Usa a porta
/// <see cref="IAIProvider"/> direto.
/// </summary>
internal sealed class AgentMaintenanceRunner
{
    // Sem especialidade, é a de engenharia, por compatibilidade com
    // agendamentos antigos.
    private const string DefaultSpecialty = "engenheiro(a) civil";

    private readonly ScheduleStore _schedules;
    private readonly AIProviderConfigStore _providers;
    private readonly ISecretProtector _protector;
    private readonly AIProviderRegistry _registry;
    private readonly PersonalityLearningService _personality;
    private readonly ContextMemoryService _context;
    private readonly ILogger<AgentMaintenanceRunner> _logger;

    public AgentMaintenanceRunner(
        ScheduleStore schedules,
        AIProviderConfigStore providers,
        ISecretProtector protector,
        AIProviderRegistry registry,
        PersonalityLearningService personality,
        ContextMemoryService context,
        ILogger<AgentMaintenanceRunner> logger)
    {
        _schedules = schedules;
        _providers = providers;
        _protector = protector;
        _registry = registry;
        _personality = personality;
        _context = context;
        _logger = logger;
    }

    private static string Specialty(Schedule s)
        => string.IsNullOrWhiteSpace(s.Specialty) ? DefaultSpecialty : s.Specialty;

    /// <summary>Consolida as personas devidas; quantas foram consolidadas nesta volta.</summary>
    public async Task<int> RunDueAsync(CancellationToken cancellationToken)
    {
        int consolidated = 0;
        // Keyed by specialty and provider type, so a persona shared by several schedules is
        // consolidated once per pass even when many schedules use the same pair.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var schedule in _schedules.GetAll()
            .Where(s => s.Active && s.AgentLearningEnabled))
        {
            var specialty = Specialty(schedule);
            // Distinct keeps a provider listed twice on one schedule from being considered twice.
            foreach (var type in schedule.Providers.Distinct())
            {
                // Checked before each provider so a shutdown stops between consolidations rather
                // than after the whole pass.
                cancellationToken.ThrowIfCancellationRequested();
                if (!seen.Add($"{specialty}|{type}")) continue;

                var config = _providers.Get(type);
                // A provider that is missing, disabled or has no model chosen is skipped silently;
                // it is retried on the next pass.
                if (config is null || !config.Enabled || string.IsNullOrEmpty(config.SelectedModel)) continue;
                var apiKey = ApiKeyProtection.TryDecrypt(_protector, config.ApiKeyProtected);
                // A key that is absent, not Base64 or fails to unprotect yields null, and the
                // provider is skipped rather than called without credentials.
                if (apiKey is null) continue;
                if (!_registry.TryGet(type, out var provider)) continue;

                try
                {
                    // A especialidade vai SEPARADA; o ConsolidateIfDueAsync
                    // monta o pedido com a DECLARAÇÃO NEUTRA.
                    if (await _personality.ConsolidateIfDueAsync(
                        provider, config.SelectedModel, specialty, apiKey,
                        force: true, intervalDays: schedule.AgentLearningIntervalDays,
                        cancellationToken).ConfigureAwait(false))
                    {
                        // Counted only when ConsolidateIfDueAsync reports true; context promotion
                        // below runs only in that case too.
                        consolidated++;
                        _logger.LogInformation(
                            "Persona consolidada: {Specialty} / {Type}.", specialty, type);

                        // Promove a memória de contexto aprendida nas gerações ao
                        // CORPO da persona, reunindo as notas de todos os
                        // agendamentos desta especialidade com este provedor.
                        var notes = _schedules.GetAll()
                            .Where(s => Specialty(s) == specialty && s.Providers.Contains(type))
                            .Select(s => _context.GetNotes(s.Id))
                            .Where(n => !string.IsNullOrWhiteSpace(n))
                            .ToList();
                        // Notes are gathered across every schedule with this specialty and
                        // provider, not just the current one, and blank notes are dropped first.
                        await _context.PromotePersonaContextAsync(
                            provider, config.SelectedModel, specialty, apiKey,
                            notes, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so shutdown aborts the whole pass instead of being
                    // logged as a consolidation failure.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and the loop moves on, so one bad provider does
                    // not block the remaining specialties.
                    _logger.LogError(ex,
                        "Falha ao consolidar a persona {Specialty}/{Type}; seguindo.",
                        specialty, type);
                }
            }
        }
        return consolidated;
    }
}

/// <summary>Decifra a chave de API protegida do provedor; null se ausente ou inválida.</summary>
internal static class ApiKeyProtection
{
    public static string? TryDecrypt(ISecretProtector protector, string? protectedBase64)
    {
        // Null or empty input returns null without touching the protector.
        if (string.IsNullOrEmpty(protectedBase64)) return null;
        try
        {
            // Only format and cryptographic failures map to null; any other exception from the
            // protector propagates to the caller.
            return System.Text.Encoding.UTF8.GetString(
                protector.Unprotect(Convert.FromBase64String(protectedBase64)));
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }
}
