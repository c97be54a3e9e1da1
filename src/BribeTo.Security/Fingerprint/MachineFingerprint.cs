/*
 * Turns three raw hardware identifiers into SHA-256 hashes and compares two such sets tolerantly.
 * Capture normalizes and hashes each identifier and leaves absent ones as null. IsSameMachine and
 * CountMatches count the slots where both records hold the same hash. AvailableComponents counts
 * how many hashes a stored record has, which callers use to cap the number of matches required.
 */
using System.Security.Cryptography;
using System.Text;

namespace BribeTo.Security.Fingerprint;

/// <summary>
/// Identificadores de hardware brutos recolhidos de uma máquina Windows.
/// Componentes podem estar vazios (leitura falhou ou não disponível).
/// </summary>
public sealed record MachineComponents(
    string? MachineGuid,
    string? SmbiosUuid,
    string? BaseBoardSerial);

/// <summary>
/// Impressão digital da máquina, composta apenas por hashes dos componentes disponíveis
/// (nenhum valor de hardware é persistido em claro).
/// </summary>
public sealed record MachineFingerprintRecord(
    string? MachineGuidHash,
    string? SmbiosUuidHash,
    string? BaseBoardSerialHash);

/// <summary>
/// Captura e comparação tolerante da impressão digital da máquina.
/// A correspondência é feita sobre pelo menos dois componentes iguais (quorum),
/// para aguentar a troca de um único componente (ex.: substituição de motherboard).
/// </summary>
public static class MachineFingerprint
{
    /// <summary>Quorum por defeito: pelo menos dois componentes coincidentes.</summary>
    public const int DefaultThreshold = 2;

    /// <summary>
    /// Each component is hashed on its own, so a missing value leaves only its own slot null.
    /// </summary>
    public static MachineFingerprintRecord Capture(MachineComponents components)
    {
        ArgumentNullException.ThrowIfNull(components);

        return new MachineFingerprintRecord(
            HashComponent(components.MachineGuid),
            HashComponent(components.SmbiosUuid),
            HashComponent(components.BaseBoardSerial));
    }

    /// <summary>
    /// Determina se duas capturas correspondem à mesma máquina:
    /// para cada componente presente em ambas a igualdade é ordinal
    /// (case-sensitive); basta que o número de iguais seja pelo menos
    /// <paramref name="threshold"/>.
    /// </summary>
    public static bool IsSameMachine(
        MachineFingerprintRecord stored,
        MachineFingerprintRecord current,
        int threshold = DefaultThreshold)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(current);

        if (threshold < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(threshold));
        }

        // Example: stored (A, B, null) against current (A, C, D) gives 1 + 0 + 0 = 1. That fails
        // the default threshold 2 but passes threshold 1.
        var matches =
            MatchHash(stored.MachineGuidHash, current.MachineGuidHash) +
            MatchHash(stored.SmbiosUuidHash, current.SmbiosUuidHash) +
            MatchHash(stored.BaseBoardSerialHash, current.BaseBoardSerialHash);

        // There are only three slots, so a threshold above 3 can never be met.
        return matches >= threshold;
    }

    /// <summary>Quantos dos três componentes estão presentes (hash não vazio) num registo guardado.</summary>
    public static int AvailableComponents(MachineFingerprintRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Only null or empty counts as missing here. Capture never produces a whitespace hash, so
        // this count agrees with MatchHash.
        return (string.IsNullOrEmpty(record.MachineGuidHash) ? 0 : 1)
             + (string.IsNullOrEmpty(record.SmbiosUuidHash) ? 0 : 1)
             + (string.IsNullOrEmpty(record.BaseBoardSerialHash) ? 0 : 1);
    }

    /// <summary>Quantos componentes coincidem exatamente entre um registo guardado e o atual
    /// (ambos presentes e com o mesmo hash ordinal). Diagnóstico para o utilizador.</summary>
    public static int CountMatches(MachineFingerprintRecord stored, MachineFingerprintRecord current)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(current);

        // This is the same sum as IsSameMachine but without a threshold, so callers can report how
        // many components still match.
        return MatchHash(stored.MachineGuidHash, current.MachineGuidHash)
             + MatchHash(stored.SmbiosUuidHash, current.SmbiosUuidHash)
             + MatchHash(stored.BaseBoardSerialHash, current.BaseBoardSerialHash);
    }

    private static int MatchHash(string? a, string? b)
    {
        // Two null or empty values count as a non-match, so a component missing on both machines
        // never helps reach the quorum.
        return !string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b)
               && string.Equals(a, b, StringComparison.Ordinal)
            ? 1
            : 0;
    }

    private static string? HashComponent(string? value)
    {
        // Blank identifiers become null rather than the hash of an empty string, which keeps them
        // out of matching.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Trimming and invariant upper-casing make " abc " and "ABC" hash identically, so
        // differences in case or surrounding spaces between readings do not break a match.
        var normalized = value.Trim().ToUpperInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // The result is 64 uppercase hexadecimal characters, two for each byte of the 32-byte
        // digest.
        return Convert.ToHexString(bytes);
    }
}
