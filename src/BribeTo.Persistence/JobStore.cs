using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BribeTo.Domain;
using BribeTo.Domain.Entities;

namespace BribeTo.Persistence;

/// <summary>
/// Persistência da tabela <c>jobs</c>, um <see cref="Job"/> serializado por linha. O JSON
/// vive em uma coluna textual; id, schedule_id e status têm colunas próprias para consulta.
/// </summary>
public sealed class JobStore
{
    private readonly SqliteConnectionFactory _factory;

    public JobStore(SqliteConnectionFactory factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <summary>Insere ou atualiza o job pelo id. Atômico via <c>ON CONFLICT</c>.</summary>
    public void Upsert(Job job)
    {
        ArgumentNullException.ThrowIfNull(job);

        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = """
            INSERT INTO jobs (id, schedule_id, status, json)
            VALUES ($id, $sid, $status, $json)
            ON CONFLICT(id) DO UPDATE SET schedule_id=$sid, status=$status, json=$json;
            """;
        cmd.Parameters.AddWithValue("$id", job.Id);
        // A job without ScheduleId is stored with a NULL schedule_id column.
        cmd.Parameters.AddWithValue("$sid", (object?)job.ScheduleId ?? DBNull.Value);
        // status is duplicated out of the JSON so queries can filter without deserializing; both
        // are written together so they stay in sync.
        cmd.Parameters.AddWithValue("$status", job.Status.ToString());
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(job, Json.Options));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Retorna o job pelo id, ou <c>null</c> se não existe.</summary>
    public Job? Get(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);

        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = "SELECT json FROM jobs WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        return cmd.ExecuteScalar() is string json ? Deserialize(json) : null;
    }

    /// <summary>Retorna todos os jobs com o status informado (ex.: <c>Running</c> para retomar).</summary>
    public IReadOnlyList<Job> GetByStatus(JobStatus status)
    {
        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = "SELECT json FROM jobs WHERE status=$status;";
        cmd.Parameters.AddWithValue("$status", status.ToString());
        return ReadAll(cmd);
    }

    /// <summary>
    /// Contagem de jobs por status, sem desserializar o JSON.
    /// </summary>
    public int CountByStatus(JobStatus status)
    {
        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM jobs WHERE status=$status;";
        cmd.Parameters.AddWithValue("$status", status.ToString());
        // SQLite returns COUNT as long; the cast assumes fewer than int.MaxValue rows.
        return cmd.ExecuteScalar() is long count ? (int)count : 0;
    }

    /// <summary>
    /// Poda de housekeeping — mantém os <paramref name="keep"/> jobs finalizados
    /// (Completed/Failed/Canceled) mais RECENTES e apaga os demais. Ordem de recência
    /// pelo rowid: o upsert preserva o rowid da linha original.
    /// </summary>
    public void PruneFinished(int keep = 200)
    {
        // keep = 0 deletes every finished job; a negative keep does nothing rather than reaching
        // SQL's LIMIT -1, which means no limit.
        if (keep < 0)
        {
            return;
        }

        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        // Status strings here must match JobStatus member names, since Upsert stores
        // Status.ToString().
        cmd.CommandText = """
            DELETE FROM jobs
            WHERE status IN ('Completed', 'Failed', 'Canceled')
              AND rowid NOT IN (
                  SELECT rowid FROM jobs
                  WHERE status IN ('Completed', 'Failed', 'Canceled')
                  ORDER BY rowid DESC LIMIT $keep);
            """;
        cmd.Parameters.AddWithValue("$keep", keep);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Retorna jobs ainda não finalizados (Pending e Running).</summary>
    public IReadOnlyList<Job> GetUnfinished()
    {
        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = "SELECT json FROM jobs WHERE status IN ($p, $r);";
        cmd.Parameters.AddWithValue("$p", JobStatus.Pending.ToString());
        cmd.Parameters.AddWithValue("$r", JobStatus.Running.ToString());
        return ReadAll(cmd);
    }

    /// <summary>Apaga um job.</summary>
    public void Delete(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);

        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = "DELETE FROM jobs WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    private static IReadOnlyList<Job> ReadAll(SqliteCommand cmd)
    {
        List<Job> result = [];
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            Job? job = Deserialize(r.GetString(0));
            if (job is not null)
            {
                result.Add(job);
            }
        }

        return result;
    }

    private static Job? Deserialize(string json) =>
        JsonSerializer.Deserialize<Job>(json, Json.Options);
}
