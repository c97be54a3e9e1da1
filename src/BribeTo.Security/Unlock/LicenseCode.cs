/*
 * Signs and verifies license codes bound to one installation identifier and one date.
 * LicenseMessage builds the exact bytes both sides sign. LicenseCodeGenerator signs them with an
 * ECDSA private key and returns the signature as base64. LicenseCodeVerifier checks that signature
 * against every configured public key and every date in a window around the reference date.
 * Generator and verifier must agree on message text, hash algorithm and signature format, or every
 * code fails.
 */
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BribeTo.Domain.Abstractions;

namespace BribeTo.Security.Unlock;

/// <summary>
/// Mensagem canónica de licença: "LICENSE|AAAAMMDD|idInstalação" em bytes UTF-8.
/// </summary>
public static class LicenseMessage
{
    public static byte[] For(DateOnly date, string machineInstallId)
    {
        // The identifier is appended exactly as passed, without normalization, so a formatted id
        // with hyphens produces different bytes than the canonical one.
        var text = string.Concat(
            "LICENSE|",
            date.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            "|",
            machineInstallId);
        return Encoding.UTF8.GetBytes(text);
    }

    public static byte[] Sha256Digest(DateOnly date, string machineInstallId)
    {
        // These are the same bytes that SignData and VerifyData hash with SHA-256.
        return SHA256.HashData(For(date, machineInstallId));
    }
}

public sealed class LicenseCodeGenerator
{
    /// <summary>
    /// The key is stored as decoded bytes. Invalid base64 fails in the constructor, while an
    /// invalid key fails only when Generate imports it.
    /// </summary>
    private readonly byte[] _privateKeyPkcs8;

    public LicenseCodeGenerator(string privateKeyBase64)
    {
        ArgumentException.ThrowIfNullOrEmpty(privateKeyBase64);
        _privateKeyPkcs8 = Convert.FromBase64String(privateKeyBase64);
    }

    public string Generate(DateOnly date, string machineInstallId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(machineInstallId);

        // A fresh ECDsa object is created and disposed on each call, so between calls the instance
        // holds only the key bytes.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(_privateKeyPkcs8, out _);
        var message = LicenseMessage.For(date, machineInstallId);
        // The fixed-field format is the raw r and s values concatenated. For a P-256 key that is
        // 64 bytes, which base64 encodes as 88 characters.
        var signature = ecdsa.SignData(
            message,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Convert.ToBase64String(signature);
    }
}

/// <summary>
/// Verificador (embarcado no cliente, só precisa da pública). Janela de
/// validade: até 30 dias antes e 2 dias depois da data de referência. O código
/// passa se a assinatura bater com alguma data na janela.
/// </summary>
public sealed class LicenseCodeVerifier
{
    private readonly byte[][] _publicKeysSpki;

    /// <summary>Verificador para várias chaves públicas (SPKI, base64). O código
    /// é válido se a assinatura bater com QUALQUER uma delas. Vazias/nulas são
    /// ignoradas.</summary>
    public LicenseCodeVerifier(params string[] publicKeysBase64)
    {
        ArgumentNullException.ThrowIfNull(publicKeysBase64);
        // Blank entries are skipped and the rest are trimmed and decoded. An entry that is not
        // base64 throws FormatException here.
        _publicKeysSpki = publicKeysBase64
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => Convert.FromBase64String(k.Trim()))
            .ToArray();
        if (_publicKeysSpki.Length == 0)
        {
            throw new ArgumentException("Pelo menos uma chave pública é necessária.", nameof(publicKeysBase64));
        }
    }

    public bool Verify(string code, string machineInstallId, DateOnly referenceDate)
    {
        if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(machineInstallId))
        {
            return false;
        }

        byte[] signature;
        try
        {
            // Surrounding whitespace in a pasted code is ignored.
            signature = Convert.FromBase64String(code.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        // Keys are tried in order and the first success returns, so adding a key never makes a
        // previously valid code fail.
        foreach (var spki in _publicKeysSpki)
        {
            if (VerifyWithKey(spki, signature, machineInstallId, referenceDate))
            {
                return true;
            }
        }

        return false;
    }

    private static bool VerifyWithKey(byte[] publicKeySpki, byte[] signature, string machineInstallId, DateOnly referenceDate)
    {
        using var ecdsa = ECDsa.Create();
        try
        {
            // A key that cannot be imported is skipped by returning false, so the remaining keys
            // are still tried.
            ecdsa.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
        }
        catch (CryptographicException)
        {
            return false;
        }

        // The loop covers 30 days back to 2 days forward, 33 dates in all. A code signed for 10
        // days before the reference date passes; one signed for 3 days after does not.
        for (var offset = -ActivationWindowDaysBack; offset <= ClockSkewDaysForward; offset++)
        {
            var candidate = referenceDate.AddDays(offset);
            if (ecdsa.VerifyData(
                    LicenseMessage.For(candidate, machineInstallId),
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return true;
            }
        }

        return false;
    }

    public bool Verify(string code, string machineInstallId, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        return Verify(code, machineInstallId, clock.Today);
    }

    /// <summary>Dias aceitos para trás da data de referência do verificador.</summary>
    public const int ActivationWindowDaysBack = 30;

    /// <summary>Dias aceitos para a frente (tolerância de relógio/fuso).</summary>
    public const int ClockSkewDaysForward = 2;
}
