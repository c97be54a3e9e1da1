using Microsoft.Data.Sqlite;

namespace BribeTo.Persistence;

/// <summary>
/// Cria conexões SQLite com pragmas de performance e, se houver chave, cifra SQLCipher (AES-256).
/// </summary>
/// <remarks>
/// SQLCipher: a cifra precisa estar apta (bundle <c>SQLite3MC.PCLRaw.bundle</c>),
/// senão o pragma <c>key</c> retorna sucesso silencioso e o banco fica em claro.
/// </remarks>
public sealed class SqliteConnectionFactory
{
    /// <summary>Tamanho da chave de cifragem em bytes (AES-256).</summary>
    public const int KeySizeBytes = 32;

    private readonly string _connectionString;
    private readonly string? _keyHex;

    public SqliteConnectionFactory(string databasePath)
        : this(databasePath, encryptionKey: null)
    {
    }

    public SqliteConnectionFactory(string databasePath, byte[]? encryptionKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(databasePath);
        // A null key means an unencrypted database. Any non-null key must be exactly 32 bytes, so
        // an empty array is rejected.
        if (encryptionKey is not null && encryptionKey.Length != KeySizeBytes)
        {
            throw new ArgumentException($"A chave de cifra deve ter {KeySizeBytes} bytes (256 bits).", nameof(encryptionKey));
        }

        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
        }.ToString();

        // The key goes to SQLCipher as a raw hex blob literal, so it is used as the key itself,
        // not as a passphrase. The hex form of 32 bytes is 64 characters.
        _keyHex = encryptionKey is null ? null : Convert.ToHexString(encryptionKey);
    }

    /// <summary>Abre uma conexão já configurada (chave de cifra, WAL, pragmas).</summary>
    public SqliteConnection CreateOpen()
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            connection.Open();

            // CreateOpen runs on every call, so each connection must set the key again before its
            // first read.
            if (_keyHex is not null)
            {
                // Deve ser a primeira operação da conexão quando o banco é cifrado.
                Execute(connection, $"PRAGMA key = \"x'{_keyHex}'\";");
            }

            Execute(connection, "PRAGMA journal_mode=WAL;");
            Execute(connection, "PRAGMA synchronous=NORMAL;");
            Execute(connection, "PRAGMA foreign_keys=ON;");
            // A writer waits up to 5000 ms for a lock before failing with SQLITE_BUSY. This matters
            // because the stores open many short-lived connections at once.
            Execute(connection, "PRAGMA busy_timeout=5000;");
        }
        catch
        {
            // A pragma that fails (wrong key, not a database) must not leak the open connection.
            connection.Dispose();
            throw;
        }

        return connection;
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteScalar();
    }
}
