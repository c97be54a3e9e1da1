namespace BribeTo.RemoteAccess;

/// <summary>Armazenamento chave-valor.</summary>
public interface IKeyValueStore
{
    /// <summary>
    /// Returns null when the key is absent.
    /// </summary>
    string? Get(string key);
    /// <summary>
    /// Value is stored as a plain string; callers serialize any structure themselves.
    /// </summary>
    void Set(string key, string value);
}

/// <summary>Verificador da senha de configuração.</summary>
public interface IConfigPasswordVerifier
{
    /// <summary>True se a tentativa bate com a senha de configuração atual.</summary>
    bool Verify(string attempt);
}
