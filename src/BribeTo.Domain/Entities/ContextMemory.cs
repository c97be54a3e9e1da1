using System;

namespace BribeTo.Domain.Entities;

/// <summary>
/// The optional context-memory window, as persisted: a per-schedule,
/// user-authored free-text context. Defined, not wired; any recalculation of
/// <see cref="PersonalityLearning" /> from <see cref="ScheduleId" /> is not
/// implemented here.
/// </summary>
public sealed record ContextMemory(
    string ScheduleId,
    string Notes,
    string Version,
    DateTimeOffset UpdatedAtUtc);
