/*
 * Stores and reads rows of an SQLite logs table, opening a fresh connection from the factory for
 * each call. Insert writes an entry with named parameters, storing the timestamp as UTC round-trip
 * text and the level as its enum name. Every read path maps rows back through the shared
 * positional Read, so each SELECT must list columns in the same order. Query returns a filtered,
 * newest-first list. MaxId gives a starting id, and ErrorsSince and AlertableSince then return
 * later rows in ascending order, so a caller can poll by remembering the last id it saw.
 */
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using BribeTo.Domain.Logging;

namespace BribeTo.Persistence;

/// <summary>
/// CRUD for the <c>logs</c> table behind <c>/logs</c>.
/// </summary>
public sealed class LogStore
{
    /// <summary>
    /// Column order is a positional contract with Read: index 0 is id and index 16 is
    /// reasoning_tokens. Query repeats this list as its own literal, so both places must change
    /// together.
    /// </summary>
    private const string SelectColumns =
        "id, timestamp, level, provider, model, action, correlation_id, status_code, latency_ms, " +
        "prompt_tokens, completion_tokens, total_tokens, message, detail, " +
        "cache_read_tokens, cache_write_tokens, reasoning_tokens";

    private readonly SqliteConnectionFactory _factory;

    public LogStore(SqliteConnectionFactory factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <summary>Persists one log entry (raw strings written as-is — callers redact first).</summary>
    public void Insert(LogEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        using var connection = _factory.CreateOpen();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO logs
                (timestamp, level, provider, model, action, correlation_id, status_code, latency_ms,
                 prompt_tokens, completion_tokens, total_tokens, message, detail,
                 cache_read_tokens, cache_write_tokens, reasoning_tokens)
            VALUES
                ($ts, $level, $provider, $model, $action, $corr, $status, $latency,
                 $pt, $ct, $tt, $message, $detail,
                 $crt, $cwt, $rt);
            """;
        // The "o" format of a UTC DateTime is fixed-width text ending in Z, with seven fractional
        // digits. Such strings sort lexically in time order, and the text comparisons on timestamp
        // in Query rely on that.
        command.Parameters.AddWithValue("$ts", entry.Timestamp.UtcDateTime.ToString("o", CultureInfo.InvariantCulture));
        // The level is stored as the enum member's name. ErrorsSince and AlertableSince compare
        // against the literal 'Error', so renaming that member would silently empty their results.
        command.Parameters.AddWithValue("$level", entry.Level.ToString());
        // Null optional members become DBNull, so the column stores SQL NULL. Read checks IsDBNull
        // at the matching index to restore null.
        command.Parameters.AddWithValue("$provider", (object?)entry.Provider ?? DBNull.Value);
        command.Parameters.AddWithValue("$model", (object?)entry.Model ?? DBNull.Value);
        command.Parameters.AddWithValue("$action", (object?)entry.Action ?? DBNull.Value);
        command.Parameters.AddWithValue("$corr", (object?)entry.CorrelationId ?? DBNull.Value);
        command.Parameters.AddWithValue("$status", (object?)entry.StatusCode ?? DBNull.Value);
        command.Parameters.AddWithValue("$latency", (object?)entry.LatencyMs ?? DBNull.Value);
        command.Parameters.AddWithValue("$pt", (object?)entry.PromptTokens ?? DBNull.Value);
        command.Parameters.AddWithValue("$ct", (object?)entry.CompletionTokens ?? DBNull.Value);
        command.Parameters.AddWithValue("$tt", (object?)entry.TotalTokens ?? DBNull.Value);
        // Message has no DBNull fallback, and Read takes column 12 with GetString without a null
        // check, so every stored row is expected to carry text here.
        command.Parameters.AddWithValue("$message", entry.Message);
        command.Parameters.AddWithValue("$detail", (object?)entry.Detail ?? DBNull.Value);
        command.Parameters.AddWithValue("$crt", (object?)entry.CacheReadTokens ?? DBNull.Value);
        command.Parameters.AddWithValue("$cwt", (object?)entry.CacheWriteTokens ?? DBNull.Value);
        command.Parameters.AddWithValue("$rt", (object?)entry.ReasoningTokens ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>Newest-first log rows honouring level / date-range / text-search / limit criteria.</summary>
    public IReadOnlyList<LogEntry> Query(LogQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);

        using var connection = _factory.CreateOpen();
        using var command = connection.CreateCommand();

        // WHERE 1=1 lets each optional filter append " AND ..." without tracking whether it is the
        // first condition.
        var sql = new StringBuilder(
            "SELECT id, timestamp, level, provider, model, action, correlation_id, status_code, latency_ms, " +
            "prompt_tokens, completion_tokens, total_tokens, message, detail, " +
            "cache_read_tokens, cache_write_tokens, reasoning_tokens " +
            "FROM logs WHERE 1=1");

        if (query.Level is { } level)
        {
            sql.Append(" AND level = $level");
            command.Parameters.AddWithValue("$level", level.ToString());
        }

        // Day bounds are inclusive across *local* midnights: the range runs from
        // 00:00 local of the first day up to the last instant of the last day local,
        // i.e. the UTC instants that produce the user’s calendar dates once the date strip converts
        // local→UTC→local. Using UTC midnights here would silently hide late-evening rows of the bound day.
        if (query.FromDate is { } from)
        {
            sql.Append(" AND timestamp >= $from");
            // For example, on a machine at UTC-3, FromDate of day D becomes 03:00 UTC on D.
            command.Parameters.AddWithValue("$from", LocalDayToUtcIso(from, TimeOnly.MinValue));
        }

        if (query.ToDate is { } to)
        {
            sql.Append(" AND timestamp <= $to");
            // TimeOnly.MaxValue is 23:59:59.9999999 local time. With seven fractional digits in
            // the stored text, <= keeps every row of that local day.
            command.Parameters.AddWithValue("$to", LocalDayToUtcIso(to, TimeOnly.MaxValue));
        }

        // A null or whitespace-only search adds no filter. Otherwise the trimmed text is wrapped
        // in % for a substring LIKE match across five columns.
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            sql.Append(" AND (message LIKE $q OR detail LIKE $q OR provider LIKE $q OR model LIKE $q OR action LIKE $q)");
            command.Parameters.AddWithValue("$q", "%" + query.Search.Trim() + "%");
        }

        // Newest-first relies on id growing with insertion order, not on the timestamp column.
        sql.Append(" ORDER BY id DESC LIMIT $limit;");
        // A Limit of zero or below falls back to 50. Larger values are passed through unchanged.
        command.Parameters.AddWithValue("$limit", query.Limit < 1 ? 50 : query.Limit);
        command.CommandText = sql.ToString();

        var results = new List<LogEntry>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(Read(reader));
        }

        return results;
    }

    /// <summary>UTC instant (ISO-8601, same format as <see cref="Insert"/> writes) of a *local*-calendar day at the given local time-of-day.</summary>
    private static string LocalDayToUtcIso(DateOnly day, TimeOnly time)
    {
        // DateOnly.ToDateTime yields an Unspecified kind. Marking it Local makes ToUniversalTime
        // apply the machine's offset. For example, local midnight at UTC+2 becomes 22:00 UTC on
        // the previous day.
        var local = DateTime.SpecifyKind(day.ToDateTime(time), DateTimeKind.Local);
        return local.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
    }

    /// <summary>Highest log id persisted so far, 0 when the table is empty (baseline for the /logs poll).</summary>
    public long MaxId()
    {
        using var connection = _factory.CreateOpen();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COALESCE(MAX(id), 0) FROM logs;";
        // COALESCE turns the NULL that MAX returns on an empty table into 0. SQLite integers come
        // back as long, and any other result type also yields 0.
        return command.ExecuteScalar() is long id ? id : 0L;
    }

    /// <summary>Error-level rows with an id above <paramref name="afterId"/>, ascending.</summary>
    public IReadOnlyList<LogEntry> ErrorsSince(long afterId)
    {
        using var connection = _factory.CreateOpen();
        using var command = connection.CreateCommand();
        // The strict > means passing the last id already seen returns only newer rows. Ascending
        // order puts the newest row last, so its id becomes the next baseline.
        command.CommandText = $"SELECT {SelectColumns} FROM logs WHERE id > $id AND level = 'Error' ORDER BY id ASC;";
        command.Parameters.AddWithValue("$id", afterId);

        var results = new List<LogEntry>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(Read(reader));
        }

        return results;
    }

    /// <summary>Rows that warrant the taskbar badge: <c>Error</c> level OR <c>action == busca_web_indisponivel</c>
    /// (a web-search gap on a successful chat turn is a "HUD has something to tell you", not a
    /// literal error log), ascending.</summary>
    public IReadOnlyList<LogEntry> AlertableSince(long afterId)
    {
        using var connection = _factory.CreateOpen();
        using var command = connection.CreateCommand();
        // A row that is Error-level and also carries the web-search action matches both conditions
        // but still appears once, since the filter is per row.
        command.CommandText = $"SELECT {SelectColumns} FROM logs WHERE id > $id AND (level = 'Error' OR action = $webAction) ORDER BY id ASC;";
        command.Parameters.AddWithValue("$id", afterId);
        // The action text is bound as a parameter, while the level is compared as an inline
        // literal, as in ErrorsSince.
        command.Parameters.AddWithValue("$webAction", "busca_web_indisponivel");

        var results = new List<LogEntry>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            results.Add(Read(reader));
        }

        return results;
    }

    /// <summary>Keeps the newest <paramref name="keep"/> rows, deletes the rest (NFR-O3 housekeeping).</summary>
    public void Prune(int keep)
    {
        // A keep of zero or below does nothing rather than clearing the table.
        if (keep < 1)
        {
            return;
        }

        using var connection = _factory.CreateOpen();
        using var command = connection.CreateCommand();
        // The subquery selects the newest keep ids, and everything else is deleted. For example,
        // ids 1 to 10 with keep 3 leave only 8, 9 and 10.
        command.CommandText = "DELETE FROM logs WHERE id NOT IN (SELECT id FROM logs ORDER BY id DESC LIMIT $keep);";
        command.Parameters.AddWithValue("$keep", keep);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Fields are read by column index, so the order in SELECT statements must match. Timestamps
    /// are parsed as UTC, consistent with how Insert writes them. Level text that does not parse
    /// falls back to Info rather than throwing.
    /// </summary>
    private static LogEntry Read(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0),
        Timestamp = DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
        Level = Enum.TryParse<global::BribeTo.Domain.Logging.LogLevel>(reader.GetString(2), out var level)
            ? level
            : global::BribeTo.Domain.Logging.LogLevel.Info,
        Provider = reader.IsDBNull(3) ? null : reader.GetString(3),
        Model = reader.IsDBNull(4) ? null : reader.GetString(4),
        Action = reader.IsDBNull(5) ? null : reader.GetString(5),
        CorrelationId = reader.IsDBNull(6) ? null : reader.GetString(6),
        StatusCode = reader.IsDBNull(7) ? null : reader.GetInt32(7),
        LatencyMs = reader.IsDBNull(8) ? null : reader.GetInt64(8),
        PromptTokens = reader.IsDBNull(9) ? null : reader.GetInt32(9),
        CompletionTokens = reader.IsDBNull(10) ? null : reader.GetInt32(10),
        TotalTokens = reader.IsDBNull(11) ? null : reader.GetInt32(11),
        Message = reader.GetString(12),
        Detail = reader.IsDBNull(13) ? null : reader.GetString(13),
        CacheReadTokens = reader.IsDBNull(14) ? null : reader.GetInt32(14),
        CacheWriteTokens = reader.IsDBNull(15) ? null : reader.GetInt32(15),
        ReasoningTokens = reader.IsDBNull(16) ? null : reader.GetInt32(16),
    };
}

/// <summary>Filter inputs for <see cref="LogStore.Query"/>; <c>null</c> members disable the corresponding filter.</summary>
public sealed record LogQuery(
    LogLevel? Level = null,
    DateOnly? FromDate = null,
    DateOnly? ToDate = null,
    string? Search = null,
    int Limit = 50);
