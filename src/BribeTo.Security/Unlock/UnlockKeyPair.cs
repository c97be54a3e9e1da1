/*
 * Generates a new P-256 key pair and returns both halves as base64, in the PKCS#8 and SPKI forms
 * that the code generators and verifiers decode.
 */
using System.Security.Cryptography;

namespace BribeTo.Security.Unlock;

public sealed record UnlockKeyPair(string PrivateKeyBase64, string PublicKeyBase64)
{
    public static UnlockKeyPair Generate()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var privateKey = ecdsa.ExportPkcs8PrivateKey();
        var publicKey = ecdsa.ExportSubjectPublicKeyInfo();

        return new UnlockKeyPair(
            Convert.ToBase64String(privateKey),
            Convert.ToBase64String(publicKey));
    }
}
