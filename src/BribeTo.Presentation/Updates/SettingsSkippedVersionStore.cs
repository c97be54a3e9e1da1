using BribeTo.Persistence;

namespace BribeTo.Presentation.Updates;

/// <summary>
/// <see cref="ISkippedVersionStore"/> backed by <see cref="SettingsStore"/> — keeps a single
/// manually-skipped version in the existing <c>settings</c> key/value table (no new
/// persistence API, per the task's "reutilizar se couber"), so "pular esta versão" survives a
/// restart and suppresses (not nulls) that one version's prompt.
/// </summary>
public sealed class SettingsSkippedVersionStore : ISkippedVersionStore
{
    private const string Key = "update.skipped";

    private readonly SettingsStore _settings;

    /// <summary>Creates the adapter over the shared settings store.</summary>
    public SettingsSkippedVersionStore(SettingsStore settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <inheritdoc />
    public bool IsSkipped(string version) =>
        !string.IsNullOrWhiteSpace(version) && string.Equals(_settings.Get(Key), version, StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public void Skip(string version) => _settings.Set(Key, version);
}
