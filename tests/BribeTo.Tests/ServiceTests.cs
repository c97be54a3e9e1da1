/*
 * Tests the background service: the Worker loop that recovers interrupted jobs and runs due agents
 * through SchedulerEngine, and the drafts folder watcher. It also covers the engine's per-agent
 * and concurrency limits, the remote trigger adapter, draft filtering and the parallelism setting.
 * Async tests start a hosted component, poll the harness stores with Until, then stop it.
 */
using BribeTo.Core.Scheduling;
using BribeTo.Domain;
using BribeTo.Domain.Entities;
using BribeTo.Persistence;
using BribeTo.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace BribeTo.Tests;

public sealed class ServiceTests
{
    /// <summary>
    /// Builds the worker over the harness with an engine capped at two concurrent runs, startup job
    /// recovery and the agent maintenance runner.
    /// </summary>
    private static Worker Worker(PipelineHarness h) => new(h.Schedules, new SchedulerEngine(h.Runner, 2),
        new StartupJobRecovery(h.Jobs, h.Clock),
        new AgentMaintenanceRunner(h.Schedules, h.Providers, h.Protector, h.Registry, h.Personality, h.ContextMemory, NullLogger<AgentMaintenanceRunner>.Instance),
        h.Clock, NullLogger<Worker>.Instance, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Polls every 50 ms and fails once more than seconds × 1000 ms have passed; with the default
    /// of 30 seconds that is about 600 checks.
    /// </summary>
    private static async Task Until(Func<bool> done, int seconds = 30)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            if (waited > seconds * 1000) Assert.Fail("Tempo esgotado.");
            await Task.Delay(50);
        }
    }

    private static Schedule DueDaily(PipelineHarness h)
    {
        var agent = h.Agent();
        // The daily time is five minutes before the clock's local time, so today's occurrence has
        // already passed and the agent is due at once.
        agent.TimeOfDay = TimeOnly.FromDateTime(h.Clock.UtcNow.LocalDateTime.AddMinutes(-5));
        h.Schedules.Upsert(agent);
        return agent;
    }

    [Fact]
    public async Task Worker_recovers_jobs_runs_a_due_agent_once_and_records_the_occurrence()
    {
        using var h = new PipelineHarness();
        // A job still Running from an hour before startup; recovery must mark it with
        // InterruptedReason.
        var stuck = new Job { ScheduleId = "antigo", Status = JobStatus.Running, CreatedAt = h.Clock.UtcNow.AddHours(-1) };
        h.Jobs.Upsert(stuck);
        var agent = DueDaily(h);
        h.Unit("visita", "Obra: Casa 1");
        var worker = Worker(h);

        await worker.StartAsync(CancellationToken.None);
        await Until(() => h.Schedules.Get(agent.Id)!.LastRun is not null);
        // This second draft must stay unprocessed, because the occurrence already run is recorded
        // in LastRun.
        h.Unit("visita-2", "Obra: Casa 2");
        await Task.Delay(500);
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal(StartupJobRecovery.InterruptedReason, h.Jobs.Get(stuck.Id)!.FailureReason);
        Assert.True(File.Exists(Path.Combine(h.Delivery, "visita.docx")));
        Assert.False(File.Exists(Path.Combine(h.Delivery, "visita-2.docx")));
        Assert.Equal(CatchUpPlanner.Plan(agent, h.Clock.UtcNow).Occurrence, h.Schedules.Get(agent.Id)!.LastRun);
        // The maintenance runner has also written a non-empty brief for the agent's specialty.
        Assert.True(h.Personality.GetBrief(AIProviderType.Claude, agent.Specialty).Length > 0);
    }

    [Fact]
    public async Task A_blocked_provider_is_recorded_and_the_occurrence_stays_due()
    {
        using var h = new PipelineHarness(apiKey: "sk-quota");
        var agent = DueDaily(h);
        h.Unit("visita", "Obra: Casa 1");
        var worker = Worker(h);

        await worker.StartAsync(CancellationToken.None);
        await Until(() => h.Schedules.Get(agent.Id)!.ProviderBlockedSince is not null);
        await worker.StopAsync(CancellationToken.None);

        var saved = h.Schedules.Get(agent.Id)!;
        // The blocked run records no LastRun, so ten days later the planner still reports the
        // agent as due.
        Assert.Null(saved.LastRun);
        Assert.True(CatchUpPlanner.Plan(saved, h.Clock.UtcNow.AddDays(10)).ShouldRun);
    }

    [Fact]
    public async Task A_watched_drafts_folder_runs_the_agent_after_a_new_draft()
    {
        using var h = new PipelineHarness();
        var agent = h.Agent();
        // The agent is inactive, so only the folder watch can start it.
        agent.Active = false;
        agent.FolderWatchEnabled = true;
        agent.FolderWatchTimeoutMinutes = 1;
        h.Schedules.Upsert(agent);
        var watcher = new DraftsFolderWatcher(h.Schedules, h.Runner, h.Contexts, NullLogger<DraftsFolderWatcher>.Instance);

        await watcher.StartAsync(CancellationToken.None);
        // Gives the watcher time to start before the draft appears.
        await Task.Delay(500);
        h.Unit("chegou", "Obra: Casa 9");
        await Until(() => File.Exists(Path.Combine(h.Delivery, "chegou.docx")), seconds: 120);
        await watcher.StopAsync(CancellationToken.None);
        // The handled draft is moved under Processados in the drafts folder.
        Assert.True(Directory.Exists(Path.Combine(h.Drafts, "Processados", "chegou")));
    }

    /// <summary>
    /// Counts runs in flight and the highest count seen; every run blocks until Release is
    /// completed.
    /// </summary>
    private sealed class HeldRunner : IReportJobRunner
    {
        public readonly TaskCompletionSource Release = new();
        public int Running;
        public int MaxRunning;

        public async Task RunAsync(Schedule schedule, DateTimeOffset occurrence, CancellationToken cancellationToken)
        {
            var now = Interlocked.Increment(ref Running);
            // The lock keeps the read-compare-write of MaxRunning atomic across concurrent runs.
            lock (this) MaxRunning = Math.Max(MaxRunning, now);
            await Release.Task;
            Interlocked.Decrement(ref Running);
        }
    }

    [Fact]
    public async Task Scheduler_runs_one_occurrence_per_agent_within_the_concurrency_limit()
    {
        var runner = new HeldRunner();
        var engine = new SchedulerEngine(runner, 2);
        var agents = Enumerable.Range(0, 3).Select(i => new Schedule { Name = $"A{i}" }).ToList();
        var runs = agents.Select(a => engine.RunAsync(a, DateTimeOffset.UnixEpoch, CancellationToken.None)).ToList();
        await Task.Delay(200);
        Assert.True(engine.IsRunning(agents[0].Id));
        // While A0's run is held, starting it again throws ScheduleBusyException instead of
        // queueing.
        await Assert.ThrowsAsync<ScheduleBusyException>(() => engine.RunAsync(agents[0], DateTimeOffset.UnixEpoch, CancellationToken.None));
        runner.Release.SetResult();
        await Task.WhenAll(runs);
        // With three agents and a limit of two, no more than two ran at once.
        Assert.Equal(2, runner.MaxRunning);
        Assert.False(engine.IsRunning(agents[0].Id));
    }

    [Fact]
    public async Task Remote_trigger_refuses_unknown_local_only_and_unconfigured_agents()
    {
        using var h = new PipelineHarness();
        var trigger = new ScheduleTriggerAdapter(h.Schedules, h.Runner, h.Contexts);
        var local = h.Agent("Local");
        var bare = new Schedule { Name = "Sem pastas", RemoteAccessAllowed = true };
        h.Schedules.Upsert(bare);
        // An unknown id gives NotFound, an agent without RemoteAccessAllowed gives NotAllowed, and
        // an allowed schedule with nothing else configured gives Error.
        Assert.Equal(BribeTo.RemoteAccess.RemoteTriggerResult.NotFound, await trigger.TriggerAsync("nenhum", CancellationToken.None));
        Assert.Equal(BribeTo.RemoteAccess.RemoteTriggerResult.NotAllowed, await trigger.TriggerAsync(local.Id, CancellationToken.None));
        Assert.Equal(BribeTo.RemoteAccess.RemoteTriggerResult.Error, await trigger.TriggerAsync(bare.Id, CancellationToken.None));
    }

    [Fact]
    public void Watcher_ignores_processed_temporary_and_hidden_drafts()
    {
        // Paths are relative to the drafts folder. Anything under Processados, names starting with
        // ~$ or _, and names ending in .tmp are ignored.
        Assert.True(DraftsFolderWatcher.IsRelevantChange("visita/notas.txt"));
        Assert.False(DraftsFolderWatcher.IsRelevantChange("Processados/visita/notas.txt"));
        Assert.False(DraftsFolderWatcher.IsRelevantChange("visita/~$laudo.docx"));
        Assert.False(DraftsFolderWatcher.IsRelevantChange("visita/_rascunho.txt"));
        Assert.False(DraftsFolderWatcher.IsRelevantChange("visita/laudo.docx.tmp"));
    }

    [Fact]
    public void Parallelism_follows_the_mode()
    {
        // Manual uses MaxConcurrent with a floor of 1. Auto takes the CPU cap's share of the
        // processors, clamped to between 1 and MaxConcurrent: 8 processors at 50% give 4.
        Assert.Equal(3, ParallelismResolver.Resolve(new ParallelismSettings { Mode = ParallelismMode.Manual, MaxConcurrent = 3 }));
        Assert.Equal(1, ParallelismResolver.Resolve(new ParallelismSettings { Mode = ParallelismMode.Manual, MaxConcurrent = 0 }));
        Assert.Equal(Math.Clamp(Environment.ProcessorCount / 2, 1, 64),
            ParallelismResolver.Resolve(new ParallelismSettings { Mode = ParallelismMode.Auto, MaxConcurrent = 64, CpuCapPercent = 50 }));
        Assert.Equal(1, ParallelismResolver.Resolve(new ParallelismSettings { Mode = ParallelismMode.Auto, MaxConcurrent = 1, CpuCapPercent = 100 }));
    }
}
