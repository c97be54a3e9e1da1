/*
 * Signs and verifies date-only unlock codes with ECDSA over SHA-256. UnlockMessage produces the
 * bytes for a date, and UnlockCodeGenerator signs them with a PKCS#8 private key.
 * UnlockCodeVerifier accepts a base64 signature that matches the message for the reference date or
 * for one day on either side. The message contains no machine identifier, so a code is accepted on
 * any machine whose verifier holds the matching public key.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using BribeTo.Domain.Abstractions;

namespace BribeTo.Security.Unlock;

/// <summary>
/// Mensagem canônica de desbloqueio: "UNLOCK|AAAAMMDD", canônico em bytes UTF-8,
/// sem trim/normalização. É partilhada por geradores e verificadores — qualquer
/// divergência faz a assinatura falhar em silêncio.
/// </summary>
internal static class UnlockMessage
{
    public static byte[] ForDate(DateOnly date)
    {
        // Invariant culture keeps the year, month and day digits in the same form whatever the
        // current culture is, which signing and verifying both depend on.
        var text = string.Concat(
            "UNLOCK|",
            date.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        return Encoding.UTF8.GetBytes(text);
    }
}

/// <summary>
/// Assinador de códigos de desbloqueio. Mesmo algoritmo do ativador: ECDSA P-256,
/// assinatura IeeeP1363, chave privada em PKCS#8.
/// Não é embarcado no cliente — só a chave pública.
/// </summary>
public sealed class UnlockCodeGenerator
{
    private readonly byte[] _privateKeyPkcs8;

    /// <param name="privateKeyBase64">Chave privada PKCS#8 em base64.</param>
    public UnlockCodeGenerator(string privateKeyBase64)
    {
        ArgumentException.ThrowIfNullOrEmpty(privateKeyBase64);
        // Decoding happens once here, but the key is imported again on every Generate call.
        _privateKeyPkcs8 = Convert.FromBase64String(privateKeyBase64);
    }

    public string Generate(DateOnly date)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(_privateKeyPkcs8, out _);
        var message = UnlockMessage.ForDate(date);
        var signature = ecdsa.SignData(
            message,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Convert.ToBase64String(signature);
    }
}

/// <summary>
/// Verificador embarcado no cliente. Usa APENAS a chave pública (SPKI em base64),
/// nunca acede a hardware nem a quota/calendário. Aceita a data de referência e
/// um dia de tolerância para cada lado.
/// </summary>
public sealed class UnlockCodeVerifier
{
    private readonly byte[] _publicKeySpki;

    /// <param name="publicKeyBase64">Chave pública SPKI em base64.</param>
    public UnlockCodeVerifier(string publicKeyBase64)
    {
        ArgumentException.ThrowIfNullOrEmpty(publicKeyBase64);
        // Invalid base64 throws here, but a decodable value that is not a valid key only makes
        // every Verify return false.
        _publicKeySpki = Convert.FromBase64String(publicKeyBase64);
    }

    public bool Verify(string code, DateOnly referenceDate)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return false;
        }

        byte[] signature;
        try
        {
            // Trim lets codes pasted with surrounding spaces or line breaks still decode.
            signature = Convert.FromBase64String(code.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        using var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportSubjectPublicKeyInfo(_publicKeySpki, out _);
        }
        catch (CryptographicException)
        {
            return false;
        }

        // Three candidate dates are tried: the day before, the reference day and the day after. A
        // code signed for two days earlier fails.
        for (var offset = -1; offset <= 1; offset++)
        {
            var candidate = referenceDate.AddDays(offset);
            if (ecdsa.VerifyData(
                    UnlockMessage.ForDate(candidate),
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return true;
            }
        }

        return false;
    }

    public bool Verify(string code, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        return Verify(code, clock.Today);
    }
}
