/*
 * Tests persona learning, context notes and compliance findings across pipeline runs, using a
 * fixed clock to control when work is due. PipelineHarness provides the database, memory store,
 * logger and the recorded provider requests, so tests check both what was stored and which prompts
 * were sent.
 */
using BribeTo.AI;
using BribeTo.Core.Resilience;
using BribeTo.Domain;
using BribeTo.Domain.Entities;
using BribeTo.Domain.Logging;
using BribeTo.Persistence;
using BribeTo.Pipeline;

namespace BribeTo.Tests;

public sealed class LearningTests
{
    private static IAIProvider Claude(FixedClock clock)
    {
        // The discard only forces StandInHost's static initialization before the registry builds
        // its shared client.
        _ = StandInHost.Url;
        return new AIProviderRegistry(AIProviderRegistry.CreateSharedHttpClient(), clock).Get(AIProviderType.Claude);
    }

    [Fact]
    public async Task Persona_is_created_when_forced_skipped_until_due_and_consolidated_when_due()
    {
        using var db = new TestDb();
        var clock = new FixedClock(new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero));
        var store = new PersonalityLearningStore(db.Factory);
        var service = new PersonalityLearningService(store, clock);
        var claude = Claude(clock);

        // With no persona stored and no force, nothing is consolidated.
        Assert.False(await service.ConsolidateIfDueAsync(claude, "claude-sonnet-4-6", "advogado(a)", "k", force: false, intervalDays: 7, CancellationToken.None));
        Assert.True(await service.ConsolidateIfDueAsync(claude, "claude-sonnet-4-6", "advogado(a)", "k", force: true, intervalDays: 7, CancellationToken.None));
        var first = store.Get(AIProviderType.Claude, "advogado(a)")!;
        Assert.Contains("advogado(a)", first.Brief);

        clock.UtcNow = clock.UtcNow.AddDays(3);
        // The persona is three days old with a seven-day interval, so even a forced call returns
        // false.
        Assert.False(await service.ConsolidateIfDueAsync(claude, "claude-sonnet-4-6", "advogado(a)", "k", force: true, intervalDays: 7, CancellationToken.None));
        clock.UtcNow = clock.UtcNow.AddDays(5);
        // Three plus five is eight days, past the interval, so a new version is stored, stamped
        // with the current clock time.
        Assert.True(await service.ConsolidateIfDueAsync(claude, "claude-sonnet-4-6", "advogado(a)", "k", force: true, intervalDays: 7, CancellationToken.None));
        var second = store.Get(AIProviderType.Claude, "advogado(a)")!;
        Assert.NotEqual(first.Version, second.Version);
        Assert.Equal(clock.UtcNow, second.UpdatedAtUtc);
    }

    [Fact]
    public async Task A_run_leaves_notes_and_offline_findings_and_the_next_run_carries_them_with_the_persona()
    {
        using var h = new PipelineHarness();
        var agent = h.Agent();
        var memory = new ContextMemoryService(h.Memory, h.Clock);
        await memory.PromotePersonaContextAsync(Claude(h.Clock), "claude-sonnet-4-6", agent.Specialty, "k", [], CancellationToken.None);
        // Promoting an empty list must leave the persona context empty.
        Assert.Equal("", memory.GetPersonaContext(AIProviderType.Claude, agent.Specialty));
        await memory.PromotePersonaContextAsync(Claude(h.Clock), "claude-sonnet-4-6", agent.Specialty, "k", ["Usar NBR 5674"], CancellationToken.None);
        Assert.Contains("Usar NBR 5674", memory.GetPersonaContext(AIProviderType.Claude, agent.Specialty));

        h.Unit("visita-1", "Cliente constante: Condomínio Solar");
        await h.RunAsync(agent);

        Assert.Contains("Condomínio Solar", memory.GetNotes(agent.Id));
        var warning = Assert.Single(h.Logger.Entries, e => e.Action == LogActions.WebSearchUnavailable);
        Assert.Equal(LogLevel.Warning, warning.Level);
        // With web search unavailable, the run logs one warning and stores findings that say they
        // were made without internet access.
        var findings = new ComplianceVerificationService(h.Memory, h.Clock, h.Logger).GetFindings(AIProviderType.Claude, agent.Specialty, "documento");
        Assert.Contains("SEM acesso à internet", findings);

        // Clearing the requests makes First below find the second run's writing prompt, not the
        // first run's.
        h.Requests.Clear();
        h.Unit("visita-2", "Nova visita");
        await h.RunAsync(agent);
        // The writing prompt must carry the persona context, the notes from the first run and the
        // verified sources section.
        var writing = h.Requests.First(r => r.Purpose == "redacao").SystemPrompt;
        Assert.Contains("Usar NBR 5674", writing);
        Assert.Contains("Condomínio Solar", writing);
        Assert.Contains("FONTES VERIFICADAS", writing);
        Assert.Contains(h.Requests, r => r.Purpose == "notas_contexto" && r.SystemPrompt.Contains("Atualize as notas"));
    }

    [Fact]
    public async Task Stale_findings_are_revalidated_kept_when_nothing_changed_and_replaced_by_what_changed()
    {
        using var h = new PipelineHarness();
        var agent = h.Agent();
        var key = ContextKeys.Compliance(AIProviderType.Claude, agent.Specialty, "documento");
        // Backdating the findings by 30 days makes them stale, so the next run must revalidate
        // them.
        h.Memory.Upsert(new ContextMemory(key, "NBR 5674 vigente", "v1", h.Clock.UtcNow.AddDays(-30)));
        h.Unit("visita", "Vistoria");

        await h.RunAsync(agent);

        var kept = h.Memory.Get(key)!;
        Assert.Equal("NBR 5674 vigente", kept.Notes);
        // Unchanged notes are kept, but their timestamp moves to the current clock time.
        Assert.Equal(h.Clock.UtcNow, kept.UpdatedAtUtc);
        Assert.Contains(h.Requests, r => r.Purpose == "conformidade" && r.SystemPrompt.Contains("REVALIDA"));
        Assert.DoesNotContain(h.Logger.Entries, e => e.Action == LogActions.WebSearchUnavailable);

        // The second version has two items; after the run only the changed item is expected to
        // remain.
        h.Memory.Upsert(new ContextMemory(key, "- NBR 5674 vigente\n- NR-18 revogada pela portaria nova", "v2", h.Clock.UtcNow.AddDays(-30)));
        h.Unit("visita-2", "Vistoria");
        await h.RunAsync(agent);
        var changed = h.Memory.Get(key)!.Notes;
        Assert.Contains("NR-18 revogada pela portaria nova", changed);
        Assert.DoesNotContain("NBR 5674", changed);
    }
}
