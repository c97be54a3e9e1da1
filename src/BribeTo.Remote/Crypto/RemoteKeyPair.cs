using System.Security.Cryptography;

namespace BribeTo.Remote.Crypto;

/// <summary>
/// Par de chaves ECDH P-256 (SubjectPublicKeyInfo e PKCS8, Base64 — formato canônico para o QR).
/// </summary>
public sealed record RemoteKeyPair(string PrivateKeyBase64, string PublicKeyBase64)
{
    /// <summary>
    /// Each call makes a fresh P-256 key; the pair is exported as PKCS8 and SubjectPublicKeyInfo,
    /// the formats Establish imports back.
    /// </summary>
    public static RemoteKeyPair Generate()
    {
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        return new RemoteKeyPair(
            Convert.ToBase64String(ecdh.ExportPkcs8PrivateKey()),
            Convert.ToBase64String(ecdh.ExportSubjectPublicKeyInfo()));
    }
}
