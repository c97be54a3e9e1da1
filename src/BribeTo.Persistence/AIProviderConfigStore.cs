/*
 * Stores one JSON-serialized AIProviderConfig per provider type in the ai_providers table, keyed
 * by the enum member's name. Upsert writes a whole config, and Get and GetAll read it back. All
 * three use the shared Json.Options, so enums are written as strings and property names are
 * matched case-insensitively in both directions. Each call opens and disposes its own connection
 * from the factory.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BribeTo.Domain;
using BribeTo.Domain.Entities;

namespace BribeTo.Persistence;

/// <summary>
/// Configuração global por provedor (<c>BribeTo.Domain.AIProviderType</c>):
/// UMA config por tipo de provedor, linha em <c>ai_providers</c>, serializada em JSON.
/// </summary>
public sealed class AIProviderConfigStore
{
    private readonly SqliteConnectionFactory _factory;

    public AIProviderConfigStore(SqliteConnectionFactory factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <summary>Insere ou substitui a config do <c>config.Type</c>.</summary>
    public void Upsert(AIProviderConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);

        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = """
            INSERT INTO ai_providers (type, json) VALUES ($type, $json)
            ON CONFLICT(type) DO UPDATE SET json=$json;
            """;
        // The key is the enum name produced by ToString, so renaming an enum member leaves its
        // existing row unreachable through Get.
        cmd.Parameters.AddWithValue("$type", config.Type.ToString());
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(config, Json.Options));
        cmd.ExecuteNonQuery();
    }

    /// <summary>A config de <paramref name="type"/>, ou <c>null</c> quando ausente.</summary>
    public AIProviderConfig? Get(AIProviderType type)
    {
        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = "SELECT json FROM ai_providers WHERE type=$type;";
        cmd.Parameters.AddWithValue("$type", type.ToString());
        // ExecuteScalar yields null when no row matches, which fails the string pattern and
        // returns null. A stored JSON literal null also deserializes to null.
        return cmd.ExecuteScalar() is string json ? Deserialize(json) : null;
    }

    /// <summary>Todas as configs cadastradas.</summary>
    public IReadOnlyList<AIProviderConfig> GetAll()
    {
        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = "SELECT json FROM ai_providers;";

        List<AIProviderConfig> result = [];
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            AIProviderConfig? config = Deserialize(r.GetString(0));
            // Rows whose JSON deserializes to null are skipped rather than failing the whole list.
            if (config is not null)
            {
                result.Add(config);
            }
        }

        return result;
    }

    private static AIProviderConfig? Deserialize(string json) =>
        JsonSerializer.Deserialize<AIProviderConfig>(json, Json.Options);
}
