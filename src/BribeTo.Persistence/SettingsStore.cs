/*
 * Stores plain string settings in the settings_kv table, one row per key, with Set overwriting any
 * earlier value through an upsert. Each call opens its own connection, and Get and GetAll read the
 * same table.
 */
namespace BribeTo.Persistence;

/// <summary>
/// Configurações simples chave/valor. Valores sensíveis (chave de cifra do banco) NÃO ficam aqui — DPAPI.
/// </summary>
public sealed class SettingsStore
{
    private readonly SqliteConnectionFactory _factory;

    public SettingsStore(SqliteConnectionFactory factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    public void Set(string key, string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // Null values are rejected to suit the NOT NULL value column; an empty string is accepted.
        ArgumentNullException.ThrowIfNull(value);

        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            INSERT INTO settings_kv (key, value) VALUES ($k, $v)
            ON CONFLICT(key) DO UPDATE SET value=$v;
            """;
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.ExecuteNonQuery();
    }

    public string? Get(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings_kv WHERE key=$k;";
        cmd.Parameters.AddWithValue("$k", key);
        // A missing key yields null from ExecuteScalar, which the as cast passes through.
        return cmd.ExecuteScalar() as string;
    }

    public IReadOnlyDictionary<string, string> GetAll()
    {
        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT key, value FROM settings_kv;";

        // Ordinal comparison keeps keys case-sensitive, matching how the TEXT primary key tells
        // them apart, so keys that differ only in case stay separate entries.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            map[reader.GetString(0)] = reader.GetString(1);
        }

        return map;
    }
}
