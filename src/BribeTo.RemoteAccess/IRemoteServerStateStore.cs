namespace BribeTo.RemoteAccess;

/// <summary>
/// Persistência do <see cref="RemoteServerState"/>.
/// </summary>
public interface IRemoteServerStateStore
{
    /// <summary>Carrega o estado.</summary>
    RemoteServerState? Load();

    /// <summary>Persiste o estado.</summary>
    void Save(RemoteServerState state);

    /// <summary>Apaga o estado persistido.</summary>
    void Clear();
}
