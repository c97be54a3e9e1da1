namespace BribeTo.RemoteAccess;

/// <summary>
/// Guarda a chave pública de cada celular emparelhado, por DeviceId.
/// </summary>
public interface IRemoteDeviceKeyStore
{
    /// <summary>
    /// Null means the device is not paired.
    /// </summary>
    string? GetPhonePublicKey(string deviceId);
    void Set(string deviceId, string phonePublicKeyBase64);
    void Remove(string deviceId);
    /// <summary>
    /// Snapshot of every paired DeviceId with its Base64 public key.
    /// </summary>
    IReadOnlyDictionary<string, string> All();
}
