/*
 * Reads and writes persona briefs in the personality_learning table, one row per specialty and
 * provider pair, which is the composite primary key that migration 6 creates. Each method opens
 * and disposes its own connection from the factory. The provider enum is stored as its name
 * string, which Get matches against and GetAll parses back. Timestamps go in as round-trip ISO
 * 8601 text and come back through ParseDate.
 */
using System.Globalization;
using BribeTo.Domain;
using BribeTo.Domain.Abstractions;
using BribeTo.Domain.Entities;

namespace BribeTo.Persistence;

/// <summary>
/// Cache de personas: 1 persona por (profissão, fornecedor) — vale para todos os agentes
/// que trabalham na mesma profissão naquele fornecedor. O modelo é indiferente (troca de versão de
/// modelo conversa com o mesmo HD). <see cref="IPersonalityLearningStore"/>.
/// </summary>
public sealed class PersonalityLearningStore : IPersonalityLearningStore
{
    private readonly SqliteConnectionFactory _factory;

    public PersonalityLearningStore(SqliteConnectionFactory factory)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    public PersonalityLearning? Get(AIProviderType provider, string specialty)
    {
        ArgumentNullException.ThrowIfNull(specialty);

        using var connection = _factory.CreateOpen();
        using var sel = connection.CreateCommand();
        sel.CommandText = """
            SELECT brief, version, updated_at FROM personality_learning
            WHERE specialty=$s AND provider=$p;
            """;
        sel.Parameters.AddWithValue("$s", specialty);
        // Rows are keyed by the enum member's name text, not its numeric value, so a row only
        // matches while the stored name equals provider.ToString().
        sel.Parameters.AddWithValue("$p", provider.ToString());

        using var reader = sel.ExecuteReader();
        if (!reader.Read())
        {
            // No row for the pair yields null rather than an exception.
            return null;
        }

        // Specialty and provider come from the arguments, not the row; only brief, version and
        // timestamp are read, from columns 0 to 2.
        return new PersonalityLearning(specialty, provider, reader.GetString(0), reader.GetString(1), ParseDate(reader.GetString(2)));
    }

    public void Upsert(PersonalityLearning learning)
    {
        ArgumentNullException.ThrowIfNull(learning);

        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        // ON CONFLICT on the composite key turns a second write for the same specialty and
        // provider into an overwrite of brief, version and timestamp, so the table never holds two
        // personas for one pair.
        cmd.CommandText = """
            INSERT INTO personality_learning (specialty, provider, brief, version, updated_at)
            VALUES ($s, $p, $b, $v, $u)
            ON CONFLICT(specialty, provider) DO UPDATE SET brief=$b, version=$v, updated_at=$u;
            """;
        cmd.Parameters.AddWithValue("$s", learning.Specialty);
        cmd.Parameters.AddWithValue("$p", learning.Provider.ToString());
        cmd.Parameters.AddWithValue("$b", learning.Brief);
        cmd.Parameters.AddWithValue("$v", learning.Version);
        // The O format keeps the offset and full fractional precision, which ParseDate reads back
        // with RoundtripKind.
        cmd.Parameters.AddWithValue("$u", learning.UpdatedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    public void Delete(AIProviderType provider, string specialty)
    {
        ArgumentNullException.ThrowIfNull(specialty);

        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM personality_learning WHERE specialty=$s AND provider=$p;";
        cmd.Parameters.AddWithValue("$s", specialty);
        cmd.Parameters.AddWithValue("$p", provider.ToString());
        // Deleting a pair that has no row affects nothing and raises no error.
        cmd.ExecuteNonQuery();
    }

    public IReadOnlyList<PersonalityLearning> GetAll()
    {
        using var connection = _factory.CreateOpen();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT specialty, provider, brief, version, updated_at FROM personality_learning;";

        var list = new List<PersonalityLearning>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Rows come back in no set order; Enum.Parse throws if a stored provider name matches
            // no AIProviderType member.
            list.Add(new PersonalityLearning(
                reader.GetString(0),
                Enum.Parse<AIProviderType>(reader.GetString(1)),
                reader.GetString(2),
                reader.GetString(3),
                ParseDate(reader.GetString(4))));
        }

        return list;
    }

    private static DateTimeOffset ParseDate(string value) =>
        DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
