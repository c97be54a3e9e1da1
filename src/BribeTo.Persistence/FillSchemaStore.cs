/*
 * Caches an induced fill schema per template hash in fill_schemas. Get returns the provider,
 * induction time and raw schema JSON for a hash, or null when there is none. Upsert writes or
 * replaces these values, and Delete drops the entry so the next Get misses. The schema JSON is
 * stored and returned as an opaque string and is never parsed here.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;
using BribeTo.Domain;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Entities;

namespace BribeTo.Persistence;

/// <summary>
/// Cache do mapeamento induzido em <c>fill_schemas</c>. Upsert é obrigatório: dois
/// runs simultâneos do mesmo agente podem induzir e gravar o mesmo template_sha.
/// </summary>
public sealed class FillSchemaStore : IFillSchemaStore
{
    private readonly SqliteConnectionFactory _factory;

    public FillSchemaStore(SqliteConnectionFactory factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <summary>Schema cacheado para o hash do template, ou <c>null</c> se inédito.</summary>
    public FillSchemaRecord? Get(string templateSha)
    {
        // Null or empty hashes throw ArgumentException before any connection is opened.
        ArgumentException.ThrowIfNullOrEmpty(templateSha);

        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText =
            "SELECT provider, induced_at, schema_json FROM fill_schemas WHERE template_sha=$s;";
        cmd.Parameters.AddWithValue("$s", templateSha);
        using SqliteDataReader r = cmd.ExecuteReader();
        if (!r.Read())
        {
            return null;
        }

        return new FillSchemaRecord(
            templateSha,
            Enum.Parse<AIProviderType>(r.GetString(0)),
            DateTimeOffset.Parse(
                r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            r.GetString(2));
    }

    /// <summary>Insere ou substitui o schema do template.</summary>
    public void Upsert(FillSchemaRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);

        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        // When two runs upsert the same template_sha, the later statement's provider, time and
        // JSON replace the earlier ones.
        cmd.CommandText = """
            INSERT INTO fill_schemas (template_sha, provider, induced_at, schema_json)
            VALUES ($s, $p, $a, $j)
            ON CONFLICT(template_sha) DO UPDATE SET provider=$p, induced_at=$a, schema_json=$j;
            """;
        cmd.Parameters.AddWithValue("$s", record.TemplateSha);
        cmd.Parameters.AddWithValue("$p", record.Provider.ToString());
        // The "O" format keeps the offset, and Get parses with RoundtripKind, so the stored
        // instant reads back unchanged.
        cmd.Parameters.AddWithValue("$a", record.InducedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$j", record.SchemaJson);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Apaga o schema do template.</summary>
    public void Delete(string templateSha)
    {
        ArgumentException.ThrowIfNullOrEmpty(templateSha);

        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        // Deleting a hash that has no row is a silent no-op.
        cmd.CommandText = "DELETE FROM fill_schemas WHERE template_sha=$s;";
        cmd.Parameters.AddWithValue("$s", templateSha);
        cmd.ExecuteNonQuery();
    }
}
