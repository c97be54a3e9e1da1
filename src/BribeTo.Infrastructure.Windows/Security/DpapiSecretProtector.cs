using System.Security.Cryptography;
using BribeTo.Security.Abstractions;

namespace BribeTo.Infrastructure.Windows.Security;

/// <summary>
/// Protege segredos com DPAPI no escopo da máquina: o serviço (LocalSystem) e o app (usuário)
/// leem a mesma chave do banco e as mesmas chaves de API. Dados de outra máquina ou adulterados
/// lançam <see cref="CryptographicException"/>.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    private static readonly byte[] Entropy = "BribeTo.Secrets.v1"u8.ToArray();

    public byte[] Protect(byte[] plaintext) =>
        ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.LocalMachine);

    public byte[] Unprotect(byte[] ciphertext) =>
        ProtectedData.Unprotect(ciphertext, Entropy, DataProtectionScope.LocalMachine);
}
