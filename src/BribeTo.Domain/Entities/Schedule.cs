namespace BribeTo.Domain.Entities;

public sealed class Schedule
{
    /// <summary>
    /// Defaults to a fresh 32-character hex GUID with no dashes, so every new schedule gets a
    /// unique key even before it is saved.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public bool Active { get; set; } = true;
    public bool FolderWatchEnabled { get; set; }
    /// <summary>
    /// Defaults to 5 minutes; only relevant when folder watching is enabled.
    /// </summary>
    public int FolderWatchTimeoutMinutes { get; set; } = 5;

    public SchedulePeriodicity Periodicity { get; set; }
    /// <summary>
    /// Init-only: the list reference cannot be replaced after construction, so callers edit its
    /// contents in place.
    /// </summary>
    public List<DayOfWeek> DaysOfWeek { get; init; } = [];
    /// <summary>
    /// Defaults to the first of the month.
    /// </summary>
    public int DayOfMonth { get; set; } = 1;
    public TimeOnly TimeOfDay { get; set; }
    public bool RemoteAccessAllowed { get; set; }
    public ScheduleWorkMode WorkMode { get; set; }
    /// <summary>
    /// Null means no schedule-specific catch-up window is set for missed runs.
    /// </summary>
    public int? CatchUpWindowDaysOverride { get; set; }

    public string TemplatesPath { get; set; } = string.Empty;
    public string DraftsPath { get; set; } = string.Empty;
    public string DeliveryPath { get; set; } = string.Empty;

    public string Specialty { get; set; } = "engenheiro(a) civil";

    /// <summary>Ordered list of AI providers used by this schedule.</summary>
    public List<AIProviderType> Providers { get; init; } = [];

    public DateTimeOffset? LastRun { get; set; }

    /// <summary>Set when the providers are blocked and the task is waiting for a delayed retry.
    /// Allows distinguishing a truly idle schedule from one waiting out a back-off.</summary>
    public DateTimeOffset? ProviderBlockedSince { get; set; }

    /// <summary>If <see langword="true"/>, the agent performs a reflective self-learning pass
    /// after this schedule completes. Default: enabled.</summary>
    public bool AgentLearningEnabled { get; set; } = true;

    /// <summary>If <see langword="true"/>, the self-learning pass also reviews its own
    /// past decisions. Default: enabled.</summary>
    public bool SelfReviewEnabled { get; set; } = true;

    /// <summary>Minimal number of days between two consecutive self-learning passes
    /// triggered by this schedule. Default: 7 days.</summary>
    public int AgentLearningIntervalDays { get; set; } = 7;
}
