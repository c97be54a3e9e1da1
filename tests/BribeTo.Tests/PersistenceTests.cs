/*
 * Tests the SQLite-backed stores, each on its own TestDb that is disposed when the test ends. They
 * check that the file is encrypted, that each store reads back what it writes, and that batch
 * decisions can be answered only once. They also cover how the job tracker, startup recovery and
 * statistics agree over the same jobs and logs, and that the channel logger persists entries that
 * queries can then filter.
 */
using BribeTo.Domain;
using BribeTo.Domain.Decisions;
using BribeTo.Domain.Entities;
using BribeTo.Domain.Logging;
using BribeTo.Persistence;
using Microsoft.Data.Sqlite;

namespace BribeTo.Tests;

public sealed class PersistenceTests
{
    [Fact]
    public void Database_is_encrypted_and_opens_only_with_its_key()
    {
        using var db = new TestDb();
        new SettingsStore(db.Factory).Set("specialty", "advogado(a)");
        // Releases pooled connections before the raw file is read and reopened, so later opens
        // start fresh connections.
        SqliteConnection.ClearAllPools();
        // Reading the bytes as Latin-1 maps each byte to one character, so plaintext storage would
        // show the stored value as a substring.
        Assert.DoesNotContain("advogado", System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(db.Path)));
        // Opening without a key, and then with a 32-byte key that is not the database's, must both
        // fail. Only db.Key reads the value back.
        Assert.ThrowsAny<SqliteException>(() => new SettingsStore(new SqliteConnectionFactory(db.Path)).Get("specialty"));
        Assert.ThrowsAny<SqliteException>(() => new SettingsStore(new SqliteConnectionFactory(db.Path, new byte[32])).Get("specialty"));
        Assert.Equal("advogado(a)", new SettingsStore(new SqliteConnectionFactory(db.Path, db.Key)).Get("specialty"));
    }

    [Fact]
    public void Stores_round_trip_what_the_jobs_write()
    {
        using var db = new TestDb();
        var now = new DateTimeOffset(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);

        var schedules = new ScheduleStore(db.Factory);
        var schedule = new Schedule { Name = "Laudos", DaysOfWeek = { DayOfWeek.Friday }, Providers = { AIProviderType.Gemini }, LastRun = now };
        schedules.Upsert(schedule);
        // Deactivating after the insert checks that SetActive changes the stored row and that Get
        // sees it. The day list and the exact LastRun offset must survive the round trip too.
        schedules.SetActive(schedule.Id, false);
        var back = schedules.Get(schedule.Id)!;
        Assert.False(back.Active);
        Assert.Equal([DayOfWeek.Friday], back.DaysOfWeek);
        Assert.Equal(now, back.LastRun);

        var providers = new AIProviderConfigStore(db.Factory);
        var config = new AIProviderConfig { Type = AIProviderType.Claude, Enabled = true, SelectedModel = "m", ApiKeyProtected = "cifra" };
        config.Parameters["effort"] = "high";
        providers.Upsert(config);
        Assert.Equal("high", providers.Get(AIProviderType.Claude)!.Parameters["effort"]);

        // Template learning is keyed by schedule, provider and model. The personality record below
        // is built with the specialty first but looked up by provider first.
        new TemplateLearningStore(db.Factory).Upsert(new TemplateLearning(schedule.Id, AIProviderType.Claude, "m", "fp", now, "{}"));
        Assert.Equal("fp", new TemplateLearningStore(db.Factory).Get(schedule.Id, AIProviderType.Claude, "m")!.Fingerprint);
        new PersonalityLearningStore(db.Factory).Upsert(new PersonalityLearning("advogado(a)", AIProviderType.Claude, "brief", "v1", now));
        Assert.Equal("brief", new PersonalityLearningStore(db.Factory).Get(AIProviderType.Claude, "advogado(a)")!.Brief);
        new ContextMemoryStore(db.Factory).Upsert(new ContextMemory(schedule.Id, "notas", "v1", now));
        Assert.Equal("notas", new ContextMemoryStore(db.Factory).Get(schedule.Id)!.Notes);
        // Fill schemas are keyed only by the hash string given first.
        new FillSchemaStore(db.Factory).Upsert(new FillSchemaRecord("sha", AIProviderType.Gemini, now, "{\"fields\":[]}"));
        Assert.Equal("{\"fields\":[]}", new FillSchemaStore(db.Factory).Get("sha")!.SchemaJson);

        schedules.Delete(schedule.Id);
        // After deleting the only schedule, none are left.
        Assert.Empty(schedules.GetAll());
    }

    [Fact]
    public void Batch_decision_is_created_once_and_answered_once()
    {
        using var db = new TestDb();
        var store = new BatchDecisionStore(db.Factory);
        var question = new BatchQuestion("d1", "in1", null, "Laudos", "Como gerar?", "motivo", [new BatchOption("unico", "Um único documento")]);
        store.Create(question, DateTimeOffset.UnixEpoch);
        // A second Create with the same decision id must not add another pending row.
        store.Create(question, DateTimeOffset.UnixEpoch);
        Assert.Single(store.Pending());
        Assert.True(store.TryAnswer("d1", "unico", "celular", DateTimeOffset.UnixEpoch));
        // Only the first answer counts: a later answer from another source returns false, and the
        // stored record keeps the first option.
        Assert.False(store.TryAnswer("d1", "unico", "app", DateTimeOffset.UnixEpoch));
        var record = store.Get("d1")!;
        Assert.Equal(BatchDecisionStatus.Answered, record.Status);
        Assert.Equal("unico", record.AnswerOptionId);
        Assert.Empty(store.Pending());
    }

    [Fact]
    public void Tracker_jobs_recovery_and_statistics()
    {
        using var db = new TestDb();
        var clock = new FixedClock(new DateTimeOffset(2026, 3, 10, 12, 0, 0, TimeSpan.Zero));
        var jobs = new JobStore(db.Factory);
        var tracker = new JobStoreJobTracker(jobs, clock);
        var done = tracker.Begin("s1", "Laudo A");
        tracker.Update(done, "Gerando", 50);
        tracker.Complete(done);
        var failed = tracker.Begin("s1", "Laudo B");
        tracker.Fail(failed, "sem cota");
        // This job is begun but never completed or failed. Backdating it an hour puts it well
        // before the fixed clock's current time.
        var stuck = tracker.Begin("s2", "Laudo C");
        var old = jobs.Get(stuck)!;
        old.CreatedAt = clock.UtcNow.AddHours(-1);
        jobs.Upsert(old);

        Assert.Equal(JobStatus.Completed, jobs.Get(done)!.Status);
        Assert.Equal("sem cota", jobs.Get(failed)!.FailureReason);
        // Recovery counts one job: the completed and already-failed jobs are left alone. The
        // failed total then becomes 2, the job that was failed earlier plus the recovered one.
        Assert.Equal(1, new StartupJobRecovery(jobs, clock).Recover());
        Assert.Equal(StartupJobRecovery.InterruptedReason, jobs.Get(stuck)!.FailureReason);
        Assert.Equal(2, jobs.CountByStatus(JobStatus.Failed));

        var logs = new LogStore(db.Factory);
        logs.Insert(new LogEntry { Timestamp = clock.UtcNow, Level = LogLevel.Info, Provider = "Claude", Action = "generate", Message = "ok", TotalTokens = 100 });
        logs.Insert(new LogEntry { Timestamp = clock.UtcNow, Level = LogLevel.Info, Action = "economia_cache", Message = "cache", TotalTokens = 40 });
        // Tokens from the "generate" entry count as consumed (100) and those from "economia_cache"
        // as saved (40). The three jobs and their two schedule ids, s1 and s2, give Jobs = 3 and
        // Agents = 2.
        var stats = new StatisticsService(db.Factory).Compute();
        Assert.Equal(100, stats.TotalConsumed);
        Assert.Equal(40, stats.TotalSaved);
        Assert.Equal(3, stats.Jobs);
        Assert.Equal(2, stats.Agents);
    }

    [Fact]
    public async Task Channel_logger_lands_entries_that_query_filters_find()
    {
        using var db = new TestDb();
        var store = new LogStore(db.Factory);
        // The assertions run only after the await using block has disposed the logger, and they
        // expect both entries to be in the store by then.
        await using (var logger = new ChannelAppLogger(store))
        {
            logger.Log(new LogEntry { Timestamp = DateTimeOffset.UtcNow, Level = LogLevel.Error, Action = "geracao", Message = "Falhou a geração do laudo" });
            logger.Log(new LogEntry { Timestamp = DateTimeOffset.UtcNow, Level = LogLevel.Info, Action = "geracao", Message = "Laudo entregue" });
        }
        // An empty query returns both entries. The level filter returns only the error, Search
        // matches text in the message, and ErrorsSince(0) finds the single error.
        Assert.Equal(2, store.Query(new LogQuery()).Count);
        Assert.Equal("Falhou a geração do laudo", store.Query(new LogQuery(Level: LogLevel.Error)).Single().Message);
        Assert.Single(store.Query(new LogQuery(Search: "entregue")));
        Assert.Single(store.ErrorsSince(0));
    }
}
