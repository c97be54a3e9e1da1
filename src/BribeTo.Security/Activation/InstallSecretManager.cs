using BribeTo.Security.Abstractions;

namespace BribeTo.Security.Activation;

/// <summary>
/// Gerencia o segredo per-instalação. O segredo é gerado na primeira
/// execução e armazenado apenas em forma protegida.
/// </summary>
public sealed class InstallSecretManager
{
    public const int SecretSizeBytes = 32;

    private readonly ISecretProtector _protector;
    private readonly IInstallSecretStorage _storage;

    public InstallSecretManager(ISecretProtector protector, IInstallSecretStorage storage)
    {
        ArgumentNullException.ThrowIfNull(protector);
        ArgumentNullException.ThrowIfNull(storage);

        _protector = protector;
        _storage = storage;
    }

    /// <summary>
    /// Retorna o segredo existente ou cria um novo. Se o arquivo
    /// estiver corrompido ou o desencriptar falhar, regenera o segredo.
    /// Falhas de escrita (permissão negada, disco cheio) são tratadas
    /// silenciosamente: o segredo é retornado em memória para a sessão
    /// atual, mas falhará na próxima execução.
    /// </summary>
    public byte[] GetOrCreate()
    {
        var cipher = _storage.Read();

        // Null or empty storage skips decryption and falls through to creating a fresh secret.
        if (cipher is { Length: > 0 })
        {
            try
            {
                var secret = _protector.Unprotect(cipher);

                // A decrypted value of the wrong length is treated like corruption and replaced,
                // so callers always get 32 bytes.
                if (secret.Length == SecretSizeBytes)
                {
                    return secret;
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                // Falha ao desproteger — gera novo segredo para esta instalação.
            }
        }

        // Regenerating overwrites the stored secret, so anything derived from the old one no
        // longer matches.
        return Create();
    }

    /// <summary>
    /// Força a criação de um novo segredo, substituindo o anterior.
    /// </summary>
    public byte[] Create()
    {
        // Generated before persisting so a failed write still yields a usable secret for this
        // session.
        var secret = System.Security.Cryptography.RandomNumberGenerator.GetBytes(SecretSizeBytes);

        try
        {
            // Only the protected form reaches storage; the plaintext never does.
            _storage.Write(_protector.Protect(secret));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // Falha ao persistir — o segredo fica apenas em memória
            // nesta sessão. Na próxima execução, o arquivo estará
            // ausente ou corrompido e um novo segredo será gerado.
        }

        // Returned even when persisting failed, so this value may differ from what the next run
        // reads.
        return secret;
    }
}
