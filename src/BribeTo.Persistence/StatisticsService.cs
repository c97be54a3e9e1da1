/*
 * Builds a token-usage statistics snapshot on demand by running aggregate queries over the logs
 * and jobs tables on one freshly opened SQLite connection. Log rows whose action is
 * 'economia_cache' count as saved tokens, while every other row with a token count counts as
 * consumed. The per-provider breakdown uses the same consumed filter and is sorted by total,
 * largest first. Both averages divide the consumed total, one by the job count and one by the
 * number of distinct schedule ids.
 */
using Microsoft.Data.Sqlite;

namespace BribeTo.Persistence;

/// <summary>Snapshot agregado de economia + uso de tokens calculado a partir dos logs + jobs.</summary>
public sealed record StatisticsSnapshot(
    long TotalConsumed,
    long TotalSaved,
    IReadOnlyList<ProviderTokens> ByProvider,
    long Jobs,
    long Agents,
    double AvgPerJob,
    double AvgPerAgent);

public sealed class StatisticsService
{
    private readonly SqliteConnectionFactory _factory;

    public StatisticsService(SqliteConnectionFactory factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <summary>Reconstrói estatísticas a partir de logs + jobs (sem tabela de cache).</summary>
    public StatisticsSnapshot Compute()
    {
        using var conn = _factory.CreateOpen();

        // Total consumido = soma de tokens das linhas que REFLETEM consumo real.
        // Excluimos economia_cache (proxy de tokens economizados).
        long consumed = Scalar(conn, "SELECT COALESCE(SUM(total_tokens),0) FROM logs WHERE total_tokens IS NOT NULL AND (action IS NULL OR action <> 'economia_cache');");
        long saved    = Scalar(conn, "SELECT COALESCE(SUM(total_tokens),0) FROM logs WHERE action = 'economia_cache';");

        long jobs   = Scalar(conn, "SELECT COUNT(*) FROM jobs;");
        // An agent is one distinct non-null schedule_id, so jobs without a schedule are counted in
        // jobs but not here.
        long agents = Scalar(conn, "SELECT COUNT(DISTINCT schedule_id) FROM jobs WHERE schedule_id IS NOT NULL;");

        var byProvider = new List<ProviderTokens>();
        using (var cmd = conn.CreateCommand())
        {
            // ORDER BY 2 sorts on the summed column, so the provider that consumed the most comes
            // first.
            cmd.CommandText = "SELECT provider, COALESCE(SUM(total_tokens),0) FROM logs WHERE total_tokens IS NOT NULL AND provider IS NOT NULL AND (action IS NULL OR action <> 'economia_cache') GROUP BY provider ORDER BY 2 DESC;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            { byProvider.Add(new ProviderTokens(reader.GetString(0), reader.GetInt64(1))); }
        }

        // Zero counts yield 0 instead of dividing by zero; for example, 1000 consumed over 4 jobs
        // gives 250.
        double avgJob   = jobs   > 0 ? (double)consumed / jobs   : 0;
        double avgAgent = agents > 0 ? (double)consumed / agents : 0;

        return new StatisticsSnapshot(consumed, saved, byProvider, jobs, agents, avgJob, avgAgent);
    }

    private static long Scalar(Microsoft.Data.Sqlite.SqliteConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        var r = cmd.ExecuteScalar();
        // SQLite integer results arrive as long; any other numeric type goes through Convert, and
        // a null result becomes 0.
        return r is long l ? l : Convert.ToInt64(r ?? 0L);
    }
}
