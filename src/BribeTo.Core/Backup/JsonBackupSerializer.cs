/*
 * Writes a backup document as JSON inside a second JSON object that adds a format tag and a
 * SHA-256 hash of the inner text. TryDeserialize works in reverse: it parses the outer object,
 * checks the tag, hashes the stored payload again, and parses the document only when the hashes
 * match. Failures come back as false with a message, and JSON parse errors are caught the same
 * way.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BribeTo.Core.Backup;

/// <summary>
/// Serializador JSON do backup. O arquivo é um envelope com checksum SHA-256 do payload,
/// que é detectado em caso de corrupção durante transferências ou armazenamento.
/// </summary>
public sealed class JsonBackupSerializer : IBackupSerializer
{
    /// <summary>
    /// Property names match regardless of case on read, and enums are written as names rather than
    /// numbers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    private const string FormatTag = "oeb1";

    public string Serialize(BackupDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        var payload = JsonSerializer.Serialize(document, Options);
        var envelope = new BackupEnvelope
        {
            Format = FormatTag,
            Sha256 = Checksum(payload),
            Payload = payload,
        };
        // The payload is embedded as a JSON string, so the hash covers exactly the text that is
        // later read back.
        return JsonSerializer.Serialize(envelope, Options);
    }

    public bool TryDeserialize(string text, out BackupDocument? document, out string? error)
    {
        document = null;
        error = null;

        if (string.IsNullOrWhiteSpace(text)) { error = "Conteúdo vazio."; return false; }

        try
        {
            var envelope = JsonSerializer.Deserialize<BackupEnvelope>(text, Options);
            if (envelope == null || envelope.Format != FormatTag || envelope.Payload == null)
            {
                error = "Formato de backup inválido ou desconhecido.";
                return false;
            }

            // Convert.ToHexString gives uppercase hex, and ignoring case also accepts a lowercase
            // hash; a missing Sha256 never matches.
            if (!string.Equals(Checksum(envelope.Payload), envelope.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                error = "Checksum não confere — arquivo corrompido.";
                return false;
            }

            var doc = JsonSerializer.Deserialize<BackupDocument>(envelope.Payload, Options);
            if (doc == null) { error = "Payload do backup vazio."; return false; }

            document = doc;
            return true;
        }
        catch (JsonException ex)
        {
            error = "JSON inválido: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of the payload and returns 64 hex characters.
    /// </summary>
    private static string Checksum(string payload) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));

    private sealed class BackupEnvelope
    {
        public string? Format { get; set; }
        public string? Sha256 { get; set; }
        public string? Payload { get; set; }
    }
}
