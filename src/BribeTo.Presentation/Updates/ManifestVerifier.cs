using System.Security.Cryptography;

namespace BribeTo.Presentation.Updates;

/// <summary>
/// Verifies the detached RSA-SHA256 (PKCS#1 v1.5) signature of an update manifest with the
/// <b>embedded public key only</b>: a tampered or feed-swapped
/// manifest fails exactly like a wrong signature, and no secret key ever ships in the binary.
/// </summary>
/// <remarks>Pure crypto (<see cref="RSA"/> only) — reusable by a future Host-side updater step,
/// no coupling to <c>ManifestSource</c>.</remarks>
public static class ManifestVerifier
{
    /// <summary>
    /// Embedded RSA public key (Base64 of the DER <c>SubjectPublicKeyInfo</c>) the update
    /// manifest's detached RSA-SHA256 (PKCS#1 v1.5) signature is checked against. Generated
    /// locally — <b>a REAL key, not a placeholder, and trust depends
    /// on it actually existing</b>: there is no remote/config-driven key-rotation path, so a
    /// manifest signed by any other key (or an attacker key) never verifies. The matching
    /// private key stays in the developer's local user store (<c>%APPDATA%\BribeTo\UpdateBroker</c>)
    /// and must never be committed or shipped. Remote key rotation is out of scope.
    /// </summary>
    public const string EmbeddedPublicKeyBase64 =
        "MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA52mW8nZZmZdcT7SV+UBBAkInNO8OC4zZkzGTU6Ll"
        + "YYR0Y8T0RZ0KXK3wQvIeWm527qo69CVryjpxenKTfjvR3VlYY133Rg6/JWEbg8OtIRu5qMwkBbcCnwpq0LLJ"
        + "eXuuEk++EQHGWRvQUUQCDfcNoXEVEXchUys9LOSrJYroPKXSSMu2cArLPRSFbrzSmZJyUf5TulC18S8xo9Sr"
        + "MQIx4k8BQqsFqzOpGEMl83YaGzB+juK+abdkailVNDQYRFp9Bd3niXPAXjGWA5zoyGWcOLPZD59C/imuN8Xi"
        + "+l2fkS03acwvr4J2cxkGUUOzMLVDjNk83YivLvt13OtTFsCG7sV7cXISwB7+xfYJSyZausnCqCNOQoIil8Ii"
        + "OeO+CloA7FU+hw5He0XdVrEY7QawTQLXdr1Hq5RiXpMT5Wkqh4u//OLOlaz7mqJ6L+ZtsVuoRfGc9hMfQDux"
        + "8bkmwKNaZYX3aoiV3wkU4Mjs6aXDhaFBA2i8xretDNS8WKWcEt8RAgMBAAE=";

    /// <summary>Verifies <paramref name="manifestBytes"/> against <paramref name="signatureBase64"/> with the embedded key (production path).</summary>
    public static bool Verify(byte[] manifestBytes, string signatureBase64) =>
        Verify(manifestBytes, signatureBase64, EmbeddedPublicKeyBase64);

    /// <summary>String convenience: encodes <paramref name="manifestJson"/> as UTF-8 (culture-independent) before verifying.</summary>
    public static bool Verify(string manifestJson, string signatureBase64) =>
        Verify(System.Text.Encoding.UTF8.GetBytes(manifestJson ?? string.Empty), signatureBase64);

    /// <summary>
    /// Verifies <paramref name="manifestBytes"/> against <paramref name="signatureBase64"/> using an
    /// explicit Base64 <c>SubjectPublicKeyInfo</c> DER public key. <b>Never throws</b> on malformed
    /// signature Base64 or a malformed public key — returns <c>false</c>, same as a bad signature,
    /// so the caller maps it to a controlled "do not install" with one path regardless of the cause.
    /// Exposed for tests that inject a key pair they can reconstruct; production always goes
    /// through the single-argument overload above (embedded key only — never a remote/config one).
    /// </summary>
    public static bool Verify(byte[] manifestBytes, string signatureBase64, string publicKeyBase64)
    {
        // Null or blank inputs short-circuit to false before any decoding, taking the same "cannot
        // trust" path as a bad signature.
        if (manifestBytes is null || string.IsNullOrWhiteSpace(signatureBase64) || string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            return false;
        }

        // Every exception in decoding, import or verification is folded into false, so callers
        // need only one rejection branch.
        try
        {
            // Only the signature is trimmed; the public key string is decoded as given.
            byte[] signature = Convert.FromBase64String(signatureBase64.Trim());
            using RSA rsa = RSA.Create();
            // The key must be DER SubjectPublicKeyInfo; other encodings throw on import and end up
            // as false through the catch below.
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
            // Hash and padding must match the signer exactly, SHA-256 with PKCS#1 v1.5; changing
            // either makes every genuine manifest fail.
            return rsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception)
        {
            // Any malformed input (Convert.FromBase64String's FormatException, an RSA key
            // import/verify failure such as CryptographicException) means "cannot trust"
            // — the user must never be coaxed into installing by a noisy exception path.
            return false;
        }
    }
}
