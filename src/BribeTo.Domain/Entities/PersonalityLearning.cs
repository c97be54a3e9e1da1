using System;
using BribeTo.Domain.Abstractions;

namespace BribeTo.Domain.Entities;

/// <summary>
/// The persisted personality-learning brief, keyed by <see cref="Specialty" />.
/// <see cref="Provider" /> is recorded so the brief can be invalidated if the
/// provider changes; it is stored, not part of the key.
/// <para>
/// <see cref="Version" /> hashes sample content only, not file paths, so the
/// record stays portable across machines.
/// </para>
/// <para>
/// A recalculation cascade from <see cref="ContextMemory.ScheduleId" /> to
/// this record is not implemented here.
/// </para>
/// </summary>
public sealed record PersonalityLearning(
    string Specialty,
    AIProviderType Provider,
    string Brief,
    string Version,
    DateTimeOffset UpdatedAtUtc);
