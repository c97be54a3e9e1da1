/*
 * Decides whether a typed attempt opens the administrative tabs. It tries three checks in a fixed
 * order: unlock code, then stored hash, then the date-based default. A stored hash fully replaces
 * the default password. The hash is read from SettingsStore on every call rather than cached, so
 * saving or clearing it takes effect on the next attempt.
 */
using System.Globalization;
using BribeTo.Domain.Abstractions;
using BribeTo.Persistence;
using BribeTo.Security.Passwords;
using BribeTo.Security.Unlock;

namespace BribeTo.Presentation;

/// <summary>
/// Gates access to the administrative tabs: the operator may unlock them with an unlock code,
/// a stored custom password or, when none is stored, the daily default password. The custom password
/// is checked via the <see cref="IPasswordHasher"/>; the default is derived from <see cref="IClock"/>
/// so it changes at midnight.
/// </summary>
public sealed class ConfigAccessService
{
    /// <summary>SettingsStore key holding the custom config password hash (absent → default password).</summary>
    public const string ConfigPasswordHashKey = "settings_password_hash";

    private readonly SettingsStore _settings;
    private readonly IPasswordHasher _hasher;
    private readonly UnlockCodeVerifier _unlockVerifier;
    private readonly IClock _clock;

    public ConfigAccessService(
        SettingsStore settings, IPasswordHasher hasher, UnlockCodeVerifier unlockVerifier, IClock clock)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        _unlockVerifier = unlockVerifier ?? throw new ArgumentNullException(nameof(unlockVerifier));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    /// <summary>True when a custom config password has been saved (otherwise the default password applies).</summary>
    public bool HasCustomPassword =>
        !string.IsNullOrEmpty(_settings.Get(ConfigPasswordHashKey));

    /// <summary>
    /// The daily default password: (day + 10) then (month + 10), concatenated with
    /// two digits each. e.g. 28/07 (July 28) → 38 + 17 → "3817".
    /// </summary>
    public static string DefaultPassword(DateOnly date)
    {
        // Day + 10 ranges 11 to 41 and month + 10 ranges 11 to 22, so the result is always four
        // digits; e.g. 1 January gives "1111" and 31 December gives "4122".
        return string.Create(CultureInfo.InvariantCulture, $"{date.Day + 10:00}{date.Month + 10:00}");
    }

    /// <summary>The default password for today, read from the injectable clock.</summary>
    public string TodayDefaultPassword() => DefaultPassword(_clock.Today);

    /// <summary>
    /// Returns true if <paramref name="attempt"/> unlocks the configuration tabs: a valid unlock code,
    /// the stored custom password or, when none is stored, today's default password.
    /// </summary>
    public bool Verify(string? attempt)
    {
        if (string.IsNullOrWhiteSpace(attempt))
            return false;

        // Trimming lets " 1111 " match like "1111"; the trimmed text is also what the unlock
        // verifier and hasher receive.
        attempt = attempt.Trim();

        // An unlock code is accepted even when a custom password is set, because it is checked
        // before the stored hash.
        if (_unlockVerifier.Verify(attempt, _clock))
            return true;

        string? stored = _settings.Get(ConfigPasswordHashKey);
        // With a hash stored, the hasher's answer is final and today's default is never tried.
        if (!string.IsNullOrEmpty(stored))
            return _hasher.Verify(attempt, stored);

        // Ordinal comparison against the value for _clock.Today, so the accepted default changes
        // whenever the clock's date does.
        return string.Equals(attempt, TodayDefaultPassword(), StringComparison.Ordinal);
    }
}
