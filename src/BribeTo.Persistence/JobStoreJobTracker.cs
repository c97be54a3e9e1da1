/*
 * Tracks a report run as a row in jobs. Begin inserts a Running job at 0% and returns its Id.
 * Update, Complete and Fail each load that job, change it and upsert it back, and all three
 * silently ignore an unknown id.
 */
using System;
using BribeTo.Domain;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Entities;

namespace BribeTo.Persistence;

/// <summary>
/// Mantém a tabela <c>jobs</c> como registro operacional enquanto cada relatório
/// passa pelo pipeline. A Application chama esta API sem conhecer SQLite.
/// </summary>
public sealed class JobStoreJobTracker : IJobTracker
{
    private readonly JobStore _store;
    private readonly IClock _clock;

    public JobStoreJobTracker(JobStore store, IClock clock)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public string Begin(string scheduleId, string reportName)
    {
        Job job = new()
        {
            ScheduleId = scheduleId,
            Status = JobStatus.Running,
            CurrentStep = reportName,
            ProgressPercent = 0,
            StartedAt = _clock.UtcNow
        };

        _store.Upsert(job);
        return job.Id;
    }

    public void Update(string jobId, string step, int progressPercent)
    {
        Job? job = _store.Get(jobId);
        if (job is null)
        {
            return;
        }

        job.CurrentStep = step;
        // Out-of-range values are pinned to the ends: for example, 150 becomes 100 and -5 becomes
        // 0.
        job.ProgressPercent = Math.Clamp(progressPercent, 0, 100);
        // Get and Upsert are separate calls, so a concurrent change to the same job made between
        // them is overwritten.
        _store.Upsert(job);
    }

    public void Complete(string jobId)
    {
        Job? job = _store.Get(jobId);
        if (job is null)
        {
            return;
        }

        job.Status = JobStatus.Completed;
        job.ProgressPercent = 100;
        job.FinishedAt = _clock.UtcNow;
        _store.Upsert(job);
    }

    public void Fail(string jobId, string reason)
    {
        Job? job = _store.Get(jobId);
        if (job is null)
        {
            return;
        }

        job.Status = JobStatus.Failed;
        // ProgressPercent is left at its last value on failure, unlike Complete, which forces it
        // to 100.
        job.FailureReason = reason;
        job.FinishedAt = _clock.UtcNow;
        _store.Upsert(job);
    }
}
