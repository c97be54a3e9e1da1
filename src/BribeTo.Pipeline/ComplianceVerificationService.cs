/*
 * Keeps compliance findings in context memory under a key built from provider, specialty and
 * document type. GetFindings reads them back. VerifyAsync does nothing while the stored findings
 * are not yet due. When they are due, it asks the AI to revalidate them. When nothing is stored,
 * it asks with web search and, if no sources come back, repeats the question offline. Every path
 * that runs stores the result with the current time, which restarts the interval.
 */
using System.Globalization;
using BribeTo.Core.Prompting;
using BribeTo.Core.Templates;
using BribeTo.Domain;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Entities;
using BribeTo.Domain.Logging;

namespace BribeTo.Pipeline;

/// <summary>
/// Verificação de conformidade dos documentos entregues: os achados (órgãos, normas, requisitos)
/// por provedor, especialidade e tipo de documento, que voltam como FONTES VERIFICADAS.
/// </summary>
public sealed class ComplianceVerificationService
{
    private readonly IContextMemoryStore _store;
    private readonly IClock _clock;
    private readonly IAppLogger _logger;

    public ComplianceVerificationService(IContextMemoryStore store, IClock clock, IAppLogger logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>Os achados guardados; vazio quando não há.</summary>
    public string GetFindings(AIProviderType provider, string specialty, string documentTypeKey) =>
        _store.Get(ContextKeys.Compliance(provider, specialty, documentTypeKey))?.Notes ?? string.Empty;

    /// <summary>
    /// Verifica a conformidade do documento entregue (busca na web; sem fontes, offline) e guarda os
    /// achados com a data; achados vencidos pelo intervalo do agente são revalidados, e mantidos
    /// quando nada mudou.
    /// </summary>
    public async Task VerifyAsync(ReportContext context, string documentTypeKey, string documentTypeHint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        var type = context.Provider.Type;
        var key = ContextKeys.Compliance(type, context.Specialty, documentTypeKey);
        var now = _clock.UtcNow;
        var stored = _store.Get(key);
        // The interval is at least 1 day, so a setting of 0 is treated as 1.
        if (stored is not null && !AgentLearningPolicy.IsDue(stored.UpdatedAtUtc, Math.Max(1, context.AgentLearningIntervalDays), now)) return;

        string findings;
        if (stored is not null)
        {
            var answer = (await AskAsync(context, ComplianceVerificationPromptBuilder.BuildRevalidationSystem(type),
                ComplianceVerificationPromptBuilder.BuildRevalidationUser(context.Specialty, stored.Notes,
                    stored.UpdatedAtUtc.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)), true, cancellationToken).ConfigureAwait(false)).Text.Trim();
            // Only the exact trimmed reply "SEM MUDANÇAS" keeps the old notes. Any other reply
            // replaces them.
            findings = answer == "SEM MUDANÇAS" ? stored.Notes : answer;
        }
        else
        {
            var anchor = ProfessionComplianceSeeds.AnchorFor(context.Specialty);
            var online = await AskAsync(context, ComplianceVerificationPromptBuilder.BuildSystem(type),
                ComplianceVerificationPromptBuilder.BuildUser(context.Specialty, anchor, documentTypeHint), true, cancellationToken).ConfigureAwait(false);
            // The online answer is kept only when it comes with sources, which are appended as "-
            // title: url" lines.
            if (online.Sources is { Count: > 0 })
            {
                findings = online.Text.Trim() + "\n\nFontes:\n" + string.Join("\n", online.Sources.Select(s => $"- {s.Title}: {s.Url}"));
            }
            else
            {
                // The answer without sources is discarded. A warning is logged and a second
                // request is made without web search.
                _logger.Warning($"Busca na web indisponível para {type}: a conformidade de '{documentTypeHint}' foi verificada sem fontes.",
                    LogActions.WebSearchUnavailable, context.ScheduleId);
                findings = (await AskAsync(context, ComplianceVerificationPromptBuilder.BuildOfflineSystem(type),
                    ComplianceVerificationPromptBuilder.BuildOfflineUser(context.Specialty, anchor, documentTypeHint), false, cancellationToken).ConfigureAwait(false)).Text.Trim();
            }
        }
        // Saved with the current time even when the notes did not change, so the next check waits
        // a full interval.
        _store.Upsert(new ContextMemory(key, findings, Generation.Version(findings), now));
    }

    /// <summary>
    /// Every request goes through the shared generation helper with the agent's provider, key,
    /// model and parameters, tagged with the "conformidade" purpose.
    /// </summary>
    private Task<AI.GenerationResult> AskAsync(ReportContext context, string system, string user, bool webSearch, CancellationToken ct) =>
        Generation.RunAsync(context.Provider, context.ApiKey, Generation.Request(context.Model, context.Parameters, system, user,
            purpose: "conformidade", webSearch: webSearch), _logger, context.ScheduleId, ct);
}
