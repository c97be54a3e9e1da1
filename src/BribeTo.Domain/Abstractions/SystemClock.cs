/*
 * Supplies the real system time for code that depends on IClock.
 */
using System;

namespace BribeTo.Domain.Abstractions;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    /// <summary>
    /// Uses the machine's local date, so near midnight it may differ from UtcNow's date.
    /// </summary>
    public DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
}
