/*
 * Tests the core services. These cover catch-up planning for schedules, encrypted backups and
 * their rotation, reconciling a restored backup against a provider's capabilities, building and
 * parsing prompts, the templates fingerprint, retries and the circuit breaker.
 */
using System.Security.Cryptography;
using System.Text;
using BribeTo.Core.Backup;
using BribeTo.Core.Prompting;
using BribeTo.Core.Resilience;
using BribeTo.Core.Scheduling;
using BribeTo.Core.Templates;
using BribeTo.Domain;
using BribeTo.Domain.AI;
using BribeTo.Domain.Entities;

namespace BribeTo.Tests;

public sealed class CatchUpPlannerTests
{
    /// <summary>
    /// Builds a local wall-clock time with the offset the local zone has on that date, so the
    /// expected instants hold on either side of a daylight-saving change.
    /// </summary>
    private static DateTimeOffset Local(int y, int m, int d, int h, int min = 0)
    {
        var dt = new DateTime(y, m, d, h, min, 0, DateTimeKind.Unspecified);
        return new DateTimeOffset(dt, TimeZoneInfo.Local.GetUtcOffset(dt));
    }

    private static Schedule Daily(DateTimeOffset? lastRun = null) => new()
    {
        Periodicity = SchedulePeriodicity.Daily, TimeOfDay = new TimeOnly(8, 0), LastRun = lastRun,
    };

    [Fact]
    public void Due_daily_occurrence_runs_once_and_then_is_up_to_date()
    {
        // Last run 9 March 08:00, now 10 March 09:00: the due occurrence is 10 March 08:00 with
        // one missed. Once that occurrence is the last run, nothing is due.
        var now = Local(2026, 3, 10, 9);
        var plan = CatchUpPlanner.Plan(Daily(Local(2026, 3, 9, 8)), now);
        Assert.True(plan.ShouldRun);
        Assert.Equal(Local(2026, 3, 10, 8), plan.Occurrence);
        Assert.Equal(1, plan.MissedCount);

        var after = CatchUpPlanner.Plan(Daily(plan.Occurrence), now);
        Assert.False(after.ShouldRun);
    }

    [Fact]
    public void Missed_occurrences_coalesce_and_old_ones_are_discarded_unless_provider_blocked()
    {
        // Last run 8 March 08:00, now 10 March 09:00: the occurrences on the 9th and 10th collapse
        // into one run, counted as two missed.
        var coalesced = CatchUpPlanner.Plan(Daily(Local(2026, 3, 8, 8)), Local(2026, 3, 10, 9));
        Assert.True(coalesced.ShouldRun);
        Assert.Equal(2, coalesced.MissedCount);

        var weekly = new Schedule
        {
            Periodicity = SchedulePeriodicity.Weekly, TimeOfDay = new TimeOnly(8, 0),
            DaysOfWeek = { DayOfWeek.Monday }, CatchUpWindowDaysOverride = 1,
        };
        // 2026-03-09 is a Monday; on Thursday it is three days late, outside a one-day window.
        var discarded = CatchUpPlanner.Plan(weekly, Local(2026, 3, 12, 9));
        Assert.True(discarded.Discarded);
        Assert.False(discarded.ShouldRun);

        // Marking the provider as blocked since the Monday occurrence lets the three-day-late run
        // go ahead despite the one-day window.
        weekly.ProviderBlockedSince = Local(2026, 3, 9, 8);
        Assert.True(CatchUpPlanner.Plan(weekly, Local(2026, 3, 12, 9)).ShouldRun);
    }

    [Fact]
    public void Occurrence_rules_weekly_without_days_and_month_end()
    {
        var noDays = new Schedule { Periodicity = SchedulePeriodicity.Weekly, TimeOfDay = new TimeOnly(8, 0) };
        // A weekly schedule with no days has no occurrence at all.
        Assert.Null(OccurrenceCalculator.MostRecentOccurrence(noDays, Local(2026, 3, 10, 9)));

        var monthly = new Schedule { Periodicity = SchedulePeriodicity.Monthly, DayOfMonth = 31, TimeOfDay = new TimeOnly(8, 0) };
        // Day 31 in February 2026, which is not a leap year, falls back to 28 February.
        Assert.Equal(Local(2026, 2, 28, 8), OccurrenceCalculator.MostRecentOccurrence(monthly, Local(2026, 3, 10, 9)));
        // From 7 March 08:00 to 10 March 09:00 the count is 3: the 8th, 9th and 10th. The
        // occurrence at the start instant itself is not counted.
        Assert.Equal(3, OccurrenceCalculator.CountOccurrences(Daily(), Local(2026, 3, 7, 8), Local(2026, 3, 10, 9)));
    }
}

public sealed class BackupCodecTests
{
    [Fact]
    public void Backup_round_trips_refuses_wrong_passphrase_and_rotates()
    {
        using var dir = new TempDir();
        var serializer = new JsonBackupSerializer();
        var path = dir.Combine("backup.oeb");

        // Four writes with a limit of three: "Laudos 3" is the current file, ".1" holds "Laudos
        // 2", ".2" holds "Laudos 1", and "Laudos 0" is dropped.
        var writer = new EncryptedBackupWriter(maxBackups: 3);
        for (var i = 0; i < 4; i++)
            writer.Write(path, Encoding.UTF8.GetBytes(serializer.Serialize(new BackupDocument { Schedules = { new Schedule { Name = $"Laudos {i}" } } })), "senha forte 123");

        string NameIn(string file)
        {
            var back = EncryptedBackupCodec.Decrypt(File.ReadAllBytes(file), "senha forte 123");
            Assert.True(serializer.TryDeserialize(Encoding.UTF8.GetString(back), out var restored, out _));
            return restored!.Schedules.Single().Name;
        }
        Assert.Equal("Laudos 3", NameIn(path));
        // A wrong passphrase must throw BackupDecryptionException rather than return garbage.
        Assert.Throws<BackupDecryptionException>(() => EncryptedBackupCodec.Decrypt(File.ReadAllBytes(path), "outra senha"));
        Assert.Equal(["backup.oeb", "backup.oeb.1", "backup.oeb.2"], Directory.GetFiles(dir.Path).Select(Path.GetFileName).Order());
        Assert.Equal("Laudos 1", NameIn(path + ".2"));
    }

    [Fact]
    public void Serializer_rejects_tampered_payload()
    {
        var text = new JsonBackupSerializer().Serialize(new BackupDocument());
        // Changing any "false" in the serialized text must fail the checksum, giving no document
        // and an error that mentions "Checksum".
        Assert.False(new JsonBackupSerializer().TryDeserialize(text.Replace("false", "true"), out var doc, out var error));
        Assert.Null(doc);
        Assert.Contains("Checksum", error);
    }

    /// <summary>
    /// Returns the same snapshot for every provider type; null stands for no known capabilities.
    /// </summary>
    private sealed class Catalog(ProviderCapabilitySnapshot? snapshot) : IProviderCatalog
    {
        public ProviderCapabilitySnapshot? TryGetSnapshot(AIProviderType type) => snapshot;
    }

    [Fact]
    public void Reconciliation_replaces_retired_model_and_converts_parameters()
    {
        var provider = new AIProviderConfig { Type = AIProviderType.Claude, SelectedModel = "claude-old-9" };
        provider.Parameters["budget_tokens"] = "2048";
        provider.Parameters["temperature"] = "9";
        var doc = new BackupDocument { Providers = { provider } };
        var snapshot = new ProviderCapabilitySnapshot(AIProviderType.Claude, ["claude-new"], "claude-new",
            new HashSet<string> { "effort", "temperature" },
            new Dictionary<string, IReadOnlyList<string>> { ["temperature"] = ["0", "1"] });

        // "claude-old-9" is not in the snapshot, so it becomes the default "claude-new".
        // "budget_tokens" 2048 turns into effort "medium", and temperature 9, outside the allowed
        // "0" and "1", becomes "0". That gives three notes, while a missing snapshot gives one.
        var notes = ReconciliationEngine.Reconcile(doc, new Catalog(snapshot));

        Assert.Equal("claude-new", provider.SelectedModel);
        Assert.Equal("medium", provider.Parameters["effort"]);
        Assert.Equal("0", provider.Parameters["temperature"]);
        Assert.Equal(3, notes.Count);
        Assert.Single(ReconciliationEngine.Reconcile(doc, new Catalog(null)));
    }
}

public sealed class PromptingTests
{
    [Fact]
    public void Batch_plan_parse_reads_modes_ambiguity_and_garbage()
    {
        // A reply wrapped in a json code fence still parses: "porPessoa" gives the per-person mode
        // and the list of names.
        var perPerson = BatchPlanPromptBuilder.Parse("```json\n{\"modo\":\"porPessoa\",\"padraoNomeArquivo\":\"Certificado {{nome}}\",\"pessoas\":[{\"nome\":\"Ana\"},{\"nome\":\"Rui\"}]}\n```");
        Assert.True(perPerson.PerPerson);
        Assert.Equal(["Ana", "Rui"], perPerson.People.Select(p => p["nome"]));
        Assert.False(BatchPlanPromptBuilder.Parse("{\"modo\":\"unico\"}").PerPerson);
        Assert.True(BatchPlanPromptBuilder.Parse("{\"modo\":\"porPessoa\",\"ambiguo\":true}").Ambiguous);
        // Text that is not JSON, and a JSON array, both count as ambiguous, so a bad reply leads
        // to asking the user.
        Assert.True(BatchPlanPromptBuilder.Parse("não é json").Ambiguous);
        Assert.True(BatchPlanPromptBuilder.Parse("[\"porPessoa\"]").Ambiguous);
    }

    [Fact]
    public void Prompts_are_wrapped_per_provider()
    {
        // Claude and OpenAI prompts open with tagged sections; Gemini prompts open with Markdown
        // headings.
        Assert.StartsWith("<regras_base>", SystemPromptBuilder.Build(AIProviderType.Claude, "advogado(a)"));
        Assert.StartsWith("# Regras-base", SystemPromptBuilder.Build(AIProviderType.Gemini, "advogado(a)"));
        Assert.StartsWith("<tarefa>", BatchPlanPromptBuilder.Build(AIProviderType.OpenAI));
        Assert.StartsWith("# Tarefa", BatchPlanPromptBuilder.Build(AIProviderType.Gemini));
        Assert.Contains("advogado(a)", FillPromptBuilder.BuildPayloadPrompt(AIProviderType.Claude, "advogado(a)", "", false));
    }
}

public sealed class TemplatesManifestTests
{
    [Fact]
    public void Fingerprint_follows_content_and_ignores_the_catalog()
    {
        using var dir = new TempDir();
        // An empty folder gives the empty fingerprint.
        Assert.Equal(TemplatesManifest.EmptyFingerprint, TemplatesManifest.Build(dir.Path).Fingerprint);
        File.WriteAllText(dir.Combine("laudo.docx"), "a");
        var first = TemplatesManifest.Build(dir.Path);
        // Adding a provider catalog file must not change the fingerprint; changing a template's
        // content must.
        File.WriteAllText(dir.Combine(TemplatesManifest.CatalogFileName("claude")), "catálogo");
        Assert.Equal(first.Fingerprint, TemplatesManifest.Build(dir.Path).Fingerprint);
        File.WriteAllText(dir.Combine("laudo.docx"), "b");
        var changed = TemplatesManifest.Build(dir.Path);
        Assert.NotEqual(first.Fingerprint, changed.Fingerprint);
        // The entry's hash is the uppercase hex SHA-256 of the file bytes, here the single byte
        // "b".
        Assert.Equal(Convert.ToHexString(SHA256.HashData("b"u8.ToArray())), changed.Entries.Single().Sha256);
    }
}

public sealed class ResilienceTests
{
    [Fact]
    public async Task Retry_repeats_transient_failures_only()
    {
        var retry = new RetryExecutor(new ResilienceOptions { BaseDelay = TimeSpan.FromMilliseconds(1) });
        var calls = 0;
        // Calls one and two throw IOException, which counts as transient; call three returns 3.
        var result = await retry.ExecuteAsync(_ => ++calls < 3 ? throw new IOException() : Task.FromResult(calls), ex => ex is IOException);
        Assert.Equal(3, result);

        calls = 0;
        // An exception the predicate rejects must surface after the first call, with no retry.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            retry.ExecuteAsync<int>(_ => { calls++; throw new InvalidOperationException(); }, ex => ex is IOException));
        Assert.Equal(1, calls);
    }

    [Fact]
    public async Task Retry_stops_at_once_on_caller_cancellation_and_times_out_attempts()
    {
        // Each attempt is cut off by the 50 ms timeout. The resulting cancellation counts as
        // transient, so both attempts run before the error surfaces.
        var retry = new RetryExecutor(new ResilienceOptions { PerAttemptTimeout = TimeSpan.FromMilliseconds(50), MaxAttempts = 2, BaseDelay = TimeSpan.FromMilliseconds(1) });
        var attempts = 0;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            retry.ExecuteAsync(async ct => { attempts++; await Task.Delay(5000, ct); return 0; }, ex => ex is OperationCanceledException));
        Assert.Equal(2, attempts);

        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // A token that is already cancelled stops the call, even though the operation would
        // succeed and every error counts as transient.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => retry.ExecuteAsync(_ => Task.FromResult(1), _ => true, cts.Token));
    }

    [Fact]
    public void Breaker_opens_after_failures_and_half_opens_after_the_break()
    {
        var clock = new FixedClock(DateTimeOffset.UnixEpoch);
        var breaker = new CircuitBreaker(clock);
        // Five failures open the circuit. Two minutes later it half-opens; one failure reopens it,
        // and a later success closes it.
        for (var i = 0; i < 5; i++) breaker.RecordFailure();
        Assert.Equal(CircuitState.Open, breaker.State);
        Assert.False(breaker.CanExecute());

        clock.UtcNow += TimeSpan.FromMinutes(2);
        Assert.True(breaker.CanExecute());
        Assert.Equal(CircuitState.HalfOpen, breaker.State);
        breaker.RecordFailure();
        Assert.False(breaker.CanExecute());
        clock.UtcNow += TimeSpan.FromMinutes(2);
        Assert.True(breaker.CanExecute());
        breaker.RecordSuccess();
        Assert.Equal(CircuitState.Closed, breaker.State);
    }
}
