/*
 * Stores TemplateLearning records in the SQLite template_learning table, keyed by schedule id,
 * provider and model. Each method opens its own connection and runs a single parameterized
 * statement. The provider is written as the enum name from ToString and read back with Enum.Parse.
 * Timestamps are written in the round-trip "O" format and parsed with RoundtripKind, so a value
 * stored by Upsert reads back with the same offset. Upsert needs a unique constraint on the three
 * key columns for its ON CONFLICT clause.
 */
using System.Globalization;
using BribeTo.Domain;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Entities;

namespace BribeTo.Persistence;

public sealed class TemplateLearningStore : ITemplateLearningStore
{
    private readonly SqliteConnectionFactory _factory;

    public TemplateLearningStore(SqliteConnectionFactory factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <summary>
    /// Returns null when no row matches the key; otherwise only the first row is read.
    /// </summary>
    public TemplateLearning? Get(string scheduleId, AIProviderType provider, string model)
    {
        ArgumentNullException.ThrowIfNull(scheduleId);
        ArgumentNullException.ThrowIfNull(model);

        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"SELECT fingerprint, analyzed_at, learned
FROM template_learning
WHERE schedule_id=$sc AND provider=$p AND model=$m;";
        cmd.Parameters.AddWithValue("$sc", scheduleId);
        cmd.Parameters.AddWithValue("$p", provider.ToString());
        cmd.Parameters.AddWithValue("$m", model);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read())
            return null;

        var fingerprint = reader.GetString(0);
        // The stored text must be in a parseable date format, or Parse throws a FormatException.
        var analyzedAt = DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        var learnedJson = reader.GetString(2);
        // The key fields come from the arguments rather than from the row, because the query only
        // selects the other columns.
        return new TemplateLearning(scheduleId, provider, model, fingerprint, analyzedAt, learnedJson);
    }

    public void Upsert(TemplateLearning learning)
    {
        ArgumentNullException.ThrowIfNull(learning);

        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO template_learning (schedule_id, provider, model, fingerprint, analyzed_at, learned)
VALUES ($sc, $p, $m, $f, $a, $l)
ON CONFLICT(schedule_id, provider, model) DO UPDATE SET
    fingerprint=$f, analyzed_at=$a, learned=$l;";
        cmd.Parameters.AddWithValue("$sc", learning.ScheduleId);
        cmd.Parameters.AddWithValue("$p", learning.Provider.ToString());
        cmd.Parameters.AddWithValue("$m", learning.Model);
        cmd.Parameters.AddWithValue("$f", learning.Fingerprint);
        // The "O" format keeps the offset and full precision, which the RoundtripKind parse in Get
        // and GetAll relies on.
        cmd.Parameters.AddWithValue("$a", learning.AnalyzedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$l", learning.LearnedJson);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Matching is by the same string forms that Upsert writes, so no row is removed and no error
    /// is raised when the key is absent.
    /// </summary>
    public void Delete(string scheduleId, AIProviderType provider, string model)
    {
        ArgumentNullException.ThrowIfNull(scheduleId);
        ArgumentNullException.ThrowIfNull(model);

        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM template_learning WHERE schedule_id=$sc AND provider=$p AND model=$m;";
        cmd.Parameters.AddWithValue("$sc", scheduleId);
        cmd.Parameters.AddWithValue("$p", provider.ToString());
        cmd.Parameters.AddWithValue("$m", model);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes the entries for every provider and model under this schedule.
    /// </summary>
    public void DeleteForSchedule(string scheduleId)
    {
        ArgumentNullException.ThrowIfNull(scheduleId);

        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM template_learning WHERE schedule_id=$sc;";
        cmd.Parameters.AddWithValue("$sc", scheduleId);
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<TemplateLearning> GetAll()
    {
        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        // There is no ORDER BY, so the order of results is whatever SQLite returns.
        cmd.CommandText = "SELECT schedule_id, provider, model, fingerprint, analyzed_at, learned FROM template_learning;";

        var results = new List<TemplateLearning>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            results.Add(new TemplateLearning(
                ScheduleId: reader.GetString(0),
                Provider: Enum.Parse<AIProviderType>(reader.GetString(1)),
                Model: reader.GetString(2),
                Fingerprint: reader.GetString(3),
                AnalyzedAtUtc: DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                LearnedJson: reader.GetString(5)));
        }
        return results;
    }
}
