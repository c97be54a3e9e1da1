/*
 * Derives a stable installation identifier by hashing a domain prefix, the three hardware hashes
 * and an installation secret, then keeps the first 20 bytes as 40 hex characters. Format and
 * Normalize only change how the identifier is written. Format inserts a hyphen every five
 * characters and Normalize strips everything but hex digits, so a formatted value normalizes back
 * to the canonical one.
 */
using System.Security.Cryptography;
using System.Text;

namespace BribeTo.Security.Fingerprint;

/// <summary>
/// ID de instalação da máquina — a identidade que o cliente mostra e que entra na
/// assinatura do código. Deriva do hardware (3 hashes já anonimizados) e de um segredo
/// de instalação.
///
/// SHA-256(DOMÍNIO|machineGuidHash|smbiosUuidHash|baseBoardSerialHash|segredo)[0..20],
/// em hexadecimal maiúsculo (20 bytes → 40 caracteres).
/// </summary>
public static class MachineInstallId
{
    /// <summary>Bytes do resultado truncado (40 caracteres hexadecimais).</summary>
    private const int IdBytes = 20;

    /// <summary>Domínio de separação: muda ⇒ todos os ids e códigos antigos invalidam.</summary>
    private const string Domain = "OEINSTALL|v1";

    /// <summary>
    /// Deriva o ID canónico (40 caracteres hexadecimais) a partir da fingerprint de
    /// hardware e do segredo de instalação. Falta de um componente usa "-" (que nunca
    /// colide com um hash, que são só hex).
    /// </summary>
    public static string Derive(MachineFingerprintRecord hardware, byte[] installSecret)
    {
        ArgumentNullException.ThrowIfNull(hardware);
        ArgumentNullException.ThrowIfNull(installSecret);

        // Every field is followed by '|', including the last, so the secret bytes begin right
        // after a separator.
        var text = new StringBuilder(Domain)
            .Append('|').Append(hardware.MachineGuidHash ?? "-")
            .Append('|').Append(hardware.SmbiosUuidHash ?? "-")
            .Append('|').Append(hardware.BaseBoardSerialHash ?? "-")
            .Append('|');

        var textBytes = Encoding.UTF8.GetBytes(text.ToString());
        // The secret is appended as raw bytes rather than text, so its byte values are hashed
        // unchanged.
        var material = new byte[textBytes.Length + installSecret.Length];
        textBytes.CopyTo(material, 0);
        installSecret.CopyTo(material, textBytes.Length);

        var hash = SHA256.HashData(material);
        // ToHexString produces uppercase digits, the same case Normalize yields, so the two can be
        // compared directly.
        return Convert.ToHexString(hash.AsSpan(0, IdBytes));
    }

    /// <summary>
    /// Formata o ID canónico para apresentação/transcrição: blocos de 5 caracteres
    /// separados por hífen (XXXXX-XXXXX-…). Só formatação — não altera o algoritmo
    /// nem o que entra na assinatura.
    /// </summary>
    public static string Format(string canonical)
    {
        ArgumentNullException.ThrowIfNull(canonical);
        // The capacity covers the characters plus at most one hyphen per five. For a canonical id
        // that is 40 + 8, of which 7 are used.
        var sb = new StringBuilder(canonical.Length + canonical.Length / 5);
        for (var i = 0; i < canonical.Length; i++)
        {
            // Example: "0123456789AB" becomes "01234-56789-AB". No hyphen is placed before the
            // first character or after the last.
            if (i > 0 && i % 5 == 0)
            {
                sb.Append('-');
            }

            sb.Append(canonical[i]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Normaliza a grafia de um ID para comparação/armazenamento: mantém apenas os
    /// dígitos hexadecimais, em maiúsculas. NÃO valida o comprimento.
    /// </summary>
    public static string Normalize(string input)
    {
        ArgumentNullException.ThrowIfNull(input);

        var sb = new StringBuilder(input.Length);
        foreach (var c in input)
        {
            // Hyphens, spaces and any other non-hex characters are dropped, so "ab12-cd"
            // normalizes to "AB12CD".
            if (!Uri.IsHexDigit(c))
            {
                continue;
            }

            sb.Append(char.ToUpperInvariant(c));
        }

        return sb.ToString();
    }
}
