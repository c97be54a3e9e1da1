/*
 * Persists batch questions with their options in batch_decisions and lets exactly one answer win
 * per decision_id. Create inserts a row as Pending, TryAnswer switches it to Answered in a single
 * conditional UPDATE, and Get and Pending read rows back through Map. Map reads columns by
 * position, so it relies on the order of the Columns list used by both SELECTs. Timestamps are
 * stored as round-trip ("o") invariant-culture text and parsed back with RoundtripKind.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Decisions;

namespace BribeTo.Persistence;

/// <summary>
/// Inbox de decisões em lote (<see cref="IBatchDecisionStore"/>) na tabela
/// <c>batch_decisions</c>. Persiste a pergunta + opções para sobreviver a restart e
/// garante resposta única por decision_id: o INSERT é idempotente na PK e o UPDATE
/// só grava enquanto status='Pending'.
/// </summary>
public sealed class BatchDecisionStore : IBatchDecisionStore
{
    /// <summary>
    /// Map reads these columns by index, from 0 (decision_id) through 11 (answered_at). Reordering
    /// this list without updating Map shifts every field.
    /// </summary>
    private const string Columns =
        "decision_id, input_key, schedule_id, agent_name, title, message, options_json, " +
        "status, answer_option, answered_by, created_at, answered_at";

    private readonly SqliteConnectionFactory _factory;

    public BatchDecisionStore(SqliteConnectionFactory factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    /// <summary>Grava a pergunta como Pending; idempotente na PK (re-entrega do mesmo id é no-op).</summary>
    public void Create(BatchQuestion question, DateTimeOffset createdAt)
    {
        ArgumentNullException.ThrowIfNull(question);

        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        // Re-delivering an existing decision_id changes nothing, so the first row's status, answer
        // and created_at survive a repeated Create.
        cmd.CommandText = """
            INSERT INTO batch_decisions (decision_id, input_key, schedule_id, agent_name, title, message, options_json, status, created_at)
            VALUES ($id, $key, $sid, $agent, $title, $msg, $opts, 'Pending', $created)
            ON CONFLICT(decision_id) DO NOTHING;
            """;
        cmd.Parameters.AddWithValue("$id", question.DecisionId);
        cmd.Parameters.AddWithValue("$key", question.InputKey);
        // A null ScheduleId is stored as NULL. Map turns NULL back into string.Empty, so a null
        // and an empty ScheduleId read back the same way.
        cmd.Parameters.AddWithValue("$sid", (object?)question.ScheduleId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$agent", question.AgentName);
        cmd.Parameters.AddWithValue("$title", question.Title);
        cmd.Parameters.AddWithValue("$msg", question.Message);
        cmd.Parameters.AddWithValue("$opts", JsonSerializer.Serialize(question.Options, Json.Options));
        cmd.Parameters.AddWithValue("$created", createdAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Retrato da decisão, com opções desserializadas; null se não existe.</summary>
    public BatchDecisionRecord? Get(string decisionId)
    {
        ArgumentException.ThrowIfNullOrEmpty(decisionId);

        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = $"SELECT {Columns} FROM batch_decisions WHERE decision_id=$id;";
        cmd.Parameters.AddWithValue("$id", decisionId);
        using SqliteDataReader r = cmd.ExecuteReader();
        return r.Read() ? Map(r) : null;
    }

    /// <summary>
    /// Resposta atômica: só grava se ainda Pending; uma segunda resposta retorna false
    /// e a resposta original permanece. true = venceu.
    /// </summary>
    public bool TryAnswer(string decisionId, string optionId, string answeredBy, DateTimeOffset answeredAt)
    {
        ArgumentException.ThrowIfNullOrEmpty(decisionId);

        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        // The status='Pending' guard puts the check and the write in one statement. If two callers
        // race, only the first UPDATE matches a row.
        cmd.CommandText = """
            UPDATE batch_decisions
            SET status='Answered', answer_option=$opt, answered_by=$by, answered_at=$at
            WHERE decision_id=$id AND status='Pending';
            """;
        cmd.Parameters.AddWithValue("$opt", optionId);
        cmd.Parameters.AddWithValue("$by", answeredBy);
        cmd.Parameters.AddWithValue("$at", answeredAt.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$id", decisionId);
        // Returns false both when the id does not exist and when the decision was already
        // answered. The caller cannot tell these two cases apart from the result.
        return cmd.ExecuteNonQuery() == 1;
    }

    /// <summary>Decisões ainda Pending (inbox de UI).</summary>
    public IReadOnlyList<BatchDecisionRecord> Pending()
    {
        using SqliteConnection db = _factory.CreateOpen();
        using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText =
            $"SELECT {Columns} FROM batch_decisions WHERE status='Pending' ORDER BY created_at;";
        List<BatchDecisionRecord> result = [];
        using SqliteDataReader r = cmd.ExecuteReader();
        while (r.Read())
        {
            result.Add(Map(r));
        }

        return result;
    }

    private static BatchDecisionRecord Map(SqliteDataReader r)
    {
        List<BatchOption> opts =
            JsonSerializer.Deserialize<List<BatchOption>>(r.GetString(6), Json.Options) ?? [];
        return new BatchDecisionRecord(
            DecisionId: r.GetString(0),
            InputKey: r.GetString(1),
            ScheduleId: r.IsDBNull(2) ? string.Empty : r.GetString(2),
            AgentName: r.GetString(3),
            Title: r.GetString(4),
            Message: r.GetString(5),
            Options: opts,
            Status: Enum.Parse<BatchDecisionStatus>(r.GetString(7)),
            AnswerOptionId: r.IsDBNull(8) ? null : r.GetString(8),
            AnsweredBy: r.IsDBNull(9) ? null : r.GetString(9),
            CreatedAt: ParseDate(r.GetString(10)),
            AnsweredAt: r.IsDBNull(11) ? null : ParseDate(r.GetString(11)));
    }

    /// <summary>
    /// RoundtripKind keeps the offset written by the "o" format, so a stored value parses back to
    /// the same instant.
    /// </summary>
    private static DateTimeOffset ParseDate(string value) =>
        DateTimeOffset.Parse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);
}
