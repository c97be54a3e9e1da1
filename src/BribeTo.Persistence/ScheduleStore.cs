/*
 * Keeps each Schedule as a full JSON document in the schedules table, alongside copies of its id,
 * name and active flag in plain columns. Reads rebuild the entity from the JSON only, and the name
 * column serves the ordering in GetAll. SetActive is a read-modify-write built on Get and Upsert,
 * each with its own connection.
 */
using System.Text.Json;
using BribeTo.Domain.Entities;

namespace BribeTo.Persistence;

/// <summary>Persistência de agendamentos: cada entidade serializada em JSON (depende de Domain).</summary>
public sealed class ScheduleStore
{
    private readonly SqliteConnectionFactory _factory;

    public ScheduleStore(SqliteConnectionFactory factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    public void Upsert(Schedule schedule)
    {
        ArgumentNullException.ThrowIfNull(schedule);

        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
            INSERT INTO schedules (id, name, active, json)
            VALUES ($id, $name, $active, $json)
            ON CONFLICT(id) DO UPDATE SET name=$name, active=$active, json=$json;
            """;
        cmd.Parameters.AddWithValue("$id", schedule.Id);
        cmd.Parameters.AddWithValue("$name", schedule.Name);
        // SQLite has no boolean type, so the flag is stored as 1 or 0.
        cmd.Parameters.AddWithValue("$active", schedule.Active ? 1 : 0);
        // The JSON holds the whole entity, Active included, so the plain columns and the document
        // are rewritten together on each upsert.
        cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(schedule, Json.Options));
        cmd.ExecuteNonQuery();
    }

    public Schedule? Get(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);

        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT json FROM schedules WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        // A missing id makes ExecuteScalar return null, which falls through to a null result.
        return cmd.ExecuteScalar() is string json ? Deserialize(json) : null;
    }

    public IReadOnlyList<Schedule> GetAll()
    {
        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT json FROM schedules ORDER BY name;";

        var list = new List<Schedule>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var schedule = Deserialize(reader.GetString(0));
            // A row whose JSON deserializes to null, such as the literal text null, is skipped
            // rather than added.
            if (schedule is not null)
            {
                list.Add(schedule);
            }
        }

        return list;
    }

    public void SetActive(string id, bool active)
    {
        // Get rejects a null or empty id; an unknown id returns early and leaves the table
        // untouched.
        var schedule = Get(id);
        if (schedule is null)
        {
            return;
        }

        schedule.Active = active;
        Upsert(schedule);
    }

    public void Delete(string id)
    {
        ArgumentException.ThrowIfNullOrEmpty(id);

        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM schedules WHERE id=$id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    private static Schedule? Deserialize(string json) =>
        JsonSerializer.Deserialize<Schedule>(json, Json.Options);
}
