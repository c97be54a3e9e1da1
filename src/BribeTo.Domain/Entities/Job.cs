using System;
using BribeTo.Domain.Abstractions;

namespace BribeTo.Domain.Entities;

/// <summary>
/// Durable job record: a job id survives an app restart. The
/// <see cref="CheckpointJson" /> is kept as the raw JSON string, not
/// reserialized. <c>CheckpointJson == null</c> marks a job that had no
/// template at create time.
/// </summary>
public sealed class Job
{
    /// <summary>
    /// Format "N" gives 32 hex digits without hyphens. A stored id assigned after construction
    /// replaces this fresh one.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

    /// <summary>The schedule this job belongs to.</summary>
    public string? ScheduleId { get; set; }

    /// <summary>
    /// The step the job is currently on; empty until one starts.
    /// </summary>
    public string CurrentStep { get; set; } = string.Empty;
    public JobStatus Status { get; set; }
    public int ProgressPercent { get; set; }

    /// <summary>
    /// Checkpoint JSON; <c>null</c> = no template at create time.
    /// </summary>
    public string? CheckpointJson { get; set; }
    /// <summary>
    /// Taken at construction time in UTC (offset zero), so a loaded job's stored value must
    /// overwrite it.
    /// </summary>
    public System.DateTimeOffset CreatedAt { get; set; } = System.DateTimeOffset.UtcNow;
    public System.DateTimeOffset? StartedAt { get; set; }
    public System.DateTimeOffset? FinishedAt { get; set; }

    /// <summary>
    /// The reason the job failed, when <see cref="Status" /> is failed.
    /// </summary>
    public string? FailureReason { get; set; }
}
