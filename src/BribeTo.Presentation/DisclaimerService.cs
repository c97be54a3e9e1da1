/*
 * Remembers the disclaimer acknowledgement as a single SettingsStore entry. Accepted treats only
 * the exact value "1" as accepted, so a missing key or any other stored text reads as not yet
 * accepted.
 */
using BribeTo.Persistence;

namespace BribeTo.Presentation;

/// <summary>
/// Tracks whether the operator accepted the risk disclaimer: it is shown once,
/// then never again. <see cref="Accepted"/> reads the persisted flag; <see cref="Accept"/> persists
/// it through the shared <see cref="SettingsStore"/> so it survives a restart.
/// </summary>
public sealed class DisclaimerService
{
    /// <summary>
    /// Reading under a different key would make every stored acceptance look absent and show the
    /// disclaimer again.
    /// </summary>
    private const string Key = "disclaimer_accepted_v1";
    private const string AcceptedValue = "1";

    private readonly SettingsStore _settings;

    public DisclaimerService(SettingsStore settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>True once the disclaimer has been acknowledged and persisted.</summary>
    public bool Accepted => string.Equals(_settings.Get(Key), AcceptedValue, StringComparison.Ordinal);

    /// <summary>Persists the acknowledgement so the disclaimer is not shown again on next launch.</summary>
    public void Accept() => _settings.Set(Key, AcceptedValue);
}
