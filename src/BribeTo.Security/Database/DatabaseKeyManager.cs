/*
 * Supplies the database encryption key. GetOrCreateKey returns the stored key after unprotecting
 * it; otherwise it generates 32 random bytes, stores them protected and returns them. DeleteKey
 * removes the stored value, so the next GetOrCreateKey creates a fresh key.
 */
using System.Security.Cryptography;
using BribeTo.Security.Abstractions;

namespace BribeTo.Security.Database;

/// <summary>
/// Gestão da chave SQLCipher da base de dados: 32 bytes aleatórios
/// criptograficamente fortes (RandomNumberGenerator), protegidos
/// em repouso pelo protetor de segredos (DPAPI em produção).
/// </summary>
public sealed class DatabaseKeyManager
{
    /// <summary>Tamanho da chave SQLCipher em bytes (AES-256).</summary>
    public const int KeySizeBytes = 32;

    private readonly ISecretProtector _protector;
    private readonly IDatabaseKeyStore _store;

    public DatabaseKeyManager(ISecretProtector protector, IDatabaseKeyStore store)
    {
        ArgumentNullException.ThrowIfNull(protector);
        ArgumentNullException.ThrowIfNull(store);

        _protector = protector;
        _store = store;
    }

    /// <summary>
    /// Devolve a chave de 32 bytes, criando-a (e persistindo-a protegida)
    /// na primeira execução. Se a chave existente estiver corrompida,
    /// é substituída por uma nova.
    /// </summary>
    public byte[] GetOrCreateKey()
    {
        var protectedKey = _store.Read();

        // Null or empty storage skips straight to creating a key.
        if (protectedKey is { Length: > 0 })
        {
            // Exceptions from Unprotect are not caught here and reach the caller. Only a value
            // that unprotects successfully but has the wrong length falls through to replacement.
            var key = _protector.Unprotect(protectedKey);
            if (key.Length == KeySizeBytes)
            {
                return key;
            }
        }

        // CreateKey overwrites the stored key, so anything encrypted under the previous key cannot
        // be opened with the returned one.
        return CreateKey();
    }

    /// <summary>
    /// Gera uma nova chave aleatória, persiste-a protegida e devolve-a.
    /// </summary>
    public byte[] CreateKey()
    {
        var key = RandomNumberGenerator.GetBytes(KeySizeBytes);
        // The key is written before it is returned, so a failing write throws before any caller
        // can use a key that was never saved.
        _store.Write(_protector.Protect(key));
        return key;
    }

    /// <summary>Remove a chave persistida (usado em reset/readmissão; obriga a criar nova).</summary>
    public void DeleteKey()
    {
        _store.Delete();
    }
}
