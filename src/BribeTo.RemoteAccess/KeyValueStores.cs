/*
 * Persists remote-access data as JSON strings under two fixed keys of an IKeyValueStore. The
 * server state is stored as a single object, and the device public keys as a map from device id to
 * Base64 key. Map updates read, change and rewrite the whole map under a lock.
 */
using System.Text;
using BribeTo.Remote.Contract;

namespace BribeTo.RemoteAccess;

/// <summary>O estado do acesso remoto como JSON numa chave de configuração; em branco = sem estado.</summary>
public sealed class KeyValueRemoteServerStateStore(IKeyValueStore store) : IRemoteServerStateStore
{
    private const string Key = "remote_server_state";

    public RemoteServerState? Load() =>
        store.Get(Key) is { } json && !string.IsNullOrWhiteSpace(json)
            ? RemoteJson.Deserialize<RemoteServerState>(Encoding.UTF8.GetBytes(json))
            : null;

    public void Save(RemoteServerState state) => store.Set(Key, RemoteJson.Serialize(state));

    /// <summary>
    /// An empty string is written instead of removing the key, and Load reads that as no state.
    /// </summary>
    public void Clear() => store.Set(Key, string.Empty);
}

/// <summary>As chaves públicas dos celulares pareados, um mapa JSON numa chave de configuração.</summary>
public sealed class KeyValueRemoteDeviceKeyStore(IKeyValueStore store) : IRemoteDeviceKeyStore
{
    private const string Key = "remote_device_keys";
    private readonly Lock _gate = new();

    public string? GetPhonePublicKey(string deviceId) => All().GetValueOrDefault(deviceId);

    public void Set(string deviceId, string phonePublicKeyBase64) => Change(map => map[deviceId] = phonePublicKeyBase64);

    public void Remove(string deviceId) => Change(map => map.Remove(deviceId));

    public IReadOnlyDictionary<string, string> All() => Read();

    /// <summary>
    /// A missing or empty value yields an empty map.
    /// </summary>
    private Dictionary<string, string> Read() =>
        store.Get(Key) is { Length: > 0 } json
            ? RemoteJson.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetBytes(json))
            : new Dictionary<string, string>(StringComparer.Ordinal);

    private void Change(Action<Dictionary<string, string>> change)
    {
        // The lock serializes read-modify-write within this instance, so concurrent Set and Remove
        // calls do not lose each other's entries. Reads do not take the lock.
        lock (_gate)
        {
            var map = Read();
            change(map);
            store.Set(Key, RemoteJson.Serialize(map));
        }
    }
}
