using BribeTo.Persistence;
using BribeTo.RemoteAccess;

namespace BribeTo.Service;

/// <summary>Fachada fina entre a tabela Settings e o serviço remoto.</summary>
public sealed class SettingsKeyValueStore : IKeyValueStore
{
    private readonly SettingsStore _settings;

    public SettingsKeyValueStore(SettingsStore settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Passes straight through to the Settings table; missing-key behaviour is whatever
    /// SettingsStore returns.
    /// </summary>
    public string? Get(string key)
        => _settings.Get(key);

    public void Set(string key, string value)
        => _settings.Set(key, value);
}
