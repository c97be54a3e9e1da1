/*
 * Keeps one notes record per schedule id in context_memory. Get and GetAll read rows into
 * ContextMemory, Upsert writes or replaces the row for memory.ScheduleId, and Delete removes it.
 * Every call opens its own connection, so no transaction spans a Get and a later Upsert.
 * updated_at is stored as round-trip "O" text and parsed back with RoundtripKind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Data.Sqlite;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Entities;

namespace BribeTo.Persistence;

/// <summary>
/// Memória viva por agente (<see cref="IContextMemoryStore"/>): UMA linha por
/// <c>ScheduleId</c> em context_memory.
/// </summary>
public sealed class ContextMemoryStore : IContextMemoryStore
{
    private readonly SqliteConnectionFactory _factory;

    public ContextMemoryStore(SqliteConnectionFactory factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <summary>Memória do agente ou <c>null</c> quando nunca escreveu nada.</summary>
    public ContextMemory? Get(string scheduleId)
    {
        // Only null is rejected here. An empty schedule id is an ordinary key that matches no row
        // unless one was written under it.
        ArgumentNullException.ThrowIfNull(scheduleId);

        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText =
            "SELECT notes, version, updated_at FROM context_memory WHERE schedule_id=$sc;";
        cmd.Parameters.AddWithValue("$sc", scheduleId);
        using SqliteDataReader r = cmd.ExecuteReader();
        if (!r.Read())
        {
            return null;
        }

        // The returned schedule id is the argument, not a column read back. The version comes back
        // as the stored text.
        return new ContextMemory(scheduleId, r.GetString(0), r.GetString(1), ParseDate(r.GetString(2)));
    }

    /// <summary>Upsert atômico por <c>ScheduleId</c>.</summary>
    public void Upsert(ContextMemory memory)
    {
        ArgumentNullException.ThrowIfNull(memory);

        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        // On conflict, all three data columns are overwritten with no comparison of version, so
        // the last Upsert for a schedule id wins.
        cmd.CommandText = """
            INSERT INTO context_memory (schedule_id, notes, version, updated_at)
            VALUES ($sc, $n, $v, $u)
            ON CONFLICT(schedule_id) DO UPDATE SET notes=$n, version=$v, updated_at=$u;
            """;
        cmd.Parameters.AddWithValue("$sc", memory.ScheduleId);
        cmd.Parameters.AddWithValue("$n", memory.Notes);
        cmd.Parameters.AddWithValue("$v", memory.Version);
        cmd.Parameters.AddWithValue("$u", memory.UpdatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Remove a memória do agente.</summary>
    public void Delete(string scheduleId)
    {
        ArgumentNullException.ThrowIfNull(scheduleId);

        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        // Deleting an id that has no row affects nothing and does not throw.
        cmd.CommandText = "DELETE FROM context_memory WHERE schedule_id=$sc;";
        cmd.Parameters.AddWithValue("$sc", scheduleId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Todas as memórias gravadas. version/updated_at voltam das colunas, sem alteração.
    /// </summary>
    public IReadOnlyList<ContextMemory> GetAll()
    {
        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = "SELECT schedule_id, notes, version, updated_at FROM context_memory;";
        List<ContextMemory> result = [];
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Columns are read by position, matching the SELECT above: 0 schedule_id, 1 notes, 2
            // version, 3 updated_at.
            result.Add(new ContextMemory(r.GetString(0), r.GetString(1), r.GetString(2), ParseDate(r.GetString(3))));
        }

        return result;
    }

    private static DateTimeOffset ParseDate(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
